/*
 * Patch priority and state codes sent over WCF. Unknown is first, so it is the default value 0,
 * which Clear writes.
 */
using System.Runtime.Serialization;
namespace Ixdevia.Enterprise.OnlinePatch.Application
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Ixdevia.Enterprise.OnlinePatch.Application")]
    public enum PatchStatusCode
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Pending,
        [EnumMember]
        Normal,
        [EnumMember]
        High,
        [EnumMember]
        Mandatory,
        [EnumMember]
        Withdrawn
    }
}
