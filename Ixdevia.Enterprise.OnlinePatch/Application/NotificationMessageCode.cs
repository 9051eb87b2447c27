/*
 * Message codes sent over WCF to the notifier. The fixed DataContract namespace and EnumMember
 * marks let both ends agree on the values. A member without EnumMember would fail to serialize.
 */
using System.Runtime.Serialization;

namespace Ixdevia.Enterprise.OnlinePatch.Application
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Ixdevia.Enterprise.OnlinePatch.Application")]
    public enum NotificationMessageCode
    {
        [EnumMember]
        DownloadAvailable,
        [EnumMember]
        InstallAvailable,
        [EnumMember]
        InstallComplete,
        [EnumMember]
        UpgradeInProgress,
        [EnumMember]
        UpgradeInitiated,
        [EnumMember]
        ShowUpgradeProgress,
        [EnumMember]
        Welcome
    }
}
