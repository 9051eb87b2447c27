/*
 * System-wide settings. The master machine name, heartbeat time and configuration update time can
 * be read and written. Security, licence and domain values are read-only, plus a credential check.
 */
using System;

namespace Ixdevia.Enterprise.OnlinePatch
{
    public interface IOlpSystemSettings
    {
        string UpgradeMasterMachineName { get; set; }
        string ServerHeartbeatTime { get; set; }
        DateTime ConfigurationFileUpdatedDateTime { get; set; }

        bool IsHosControlledSite { get; }
        bool IsSecurityEnabled { get; }
        string SerialNumber { get; }
        string ChallengeCode { get; }
        string GeneralIxdeviaDomain { get; }

        bool AreCredentialsOk();
    }
}
