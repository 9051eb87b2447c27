/*
 * Constant keys for settings lookups, used through the settings read and write methods. Most keys
 * are dotted names grouped by area, such as OnlinePatch, LicenseServer and CommunicationServer.
 * Two keys are bare numeric strings and must be used exactly as they stand. Because these are
 * const, assemblies that use them embed the values and need rebuilding after any change.
 */
namespace Ixdevia.Enterprise.OnlinePatch
{
    public static class SettingKeys
    {
        public const string UpgradeMasterKey = "OnlinePatch.UpgradeMaster";
        public const string ServerHeartbeatKey = "OnlinePatch.LastServerHeartbeatTime";
        public const string LastConfigurationUpdateKey = "OnlinePatch.ConfigurationFileUpdatedDateTime";
        public const string DataAgentKey = "CommunicationProcess.DataAgent";
        public const string SecurityEnabledKey = "3";
        public const string SerialNumberKey = "LicenseServer.SerialNumber";
        public const string ChallengeCodeKey = "LicenseServer.ChallengeCode";
        public const string AuditTrailKey = "17";
        public const string CommunicationServerHeartbeatTimeStampKey = "CommunicationServer.HeartbeatTimeStamp";
        public const string HeartbeatTimeSecondsKey = "CommunicationServer.HeartbeatTimeSeconds";
        public const string CommunicationServerHostAddressKey = "CommunicationServer.HostAddress";
        public const string GeneralIxdeviaDomainKey = "General.IxdeviaDomain";
    }
}
