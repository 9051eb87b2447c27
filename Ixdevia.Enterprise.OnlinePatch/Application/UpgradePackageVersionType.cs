/*
 * Selects which stored package set is addressed. ConfigPackageHelper passes it with every get and
 * set.
 */
using System.Runtime.Serialization;

namespace Ixdevia.Enterprise.OnlinePatch.Application
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Ixdevia.Enterprise.OnlinePatch.Application")]
    public enum UpgradePackageVersionType
    {
        [EnumMember]
        AvailableVersion,
        [EnumMember]
        DownloadedVersion,
        [EnumMember]
        ClientVersion
    }
}
