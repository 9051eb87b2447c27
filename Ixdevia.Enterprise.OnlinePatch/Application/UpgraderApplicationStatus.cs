/*
 * Application upgrade states shared through WCF and the registry. Normal is first, so it is the
 * default value 0. Members are marked EnumMember so that serialization accepts them.
 */
using System.Runtime.Serialization;
namespace Ixdevia.Enterprise.OnlinePatch.Application
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Ixdevia.Enterprise.OnlinePatch.Application")]
    public enum UpgraderApplicationStatus
    {
        [EnumMember]
        Normal,
        [EnumMember]
        UpgradeInProgress,
        [EnumMember]
        UpgradeFailed,
        [EnumMember]
        Downloading,
        [EnumMember]
        Paused,
        [EnumMember]
        UpgradeSuccess,
        [EnumMember]
        UpgradeInitiated,
        [EnumMember]
        ResumingUpgrade,
		[EnumMember]
		DbMachineUpgradeInProgress,
		[EnumMember]
		RemoteUpgradeInProgress,
        [EnumMember]
        Unknown
    }
}
