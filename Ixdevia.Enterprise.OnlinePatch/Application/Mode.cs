/*
 * Names the terminal roles Server, Client and Unknown. The fixed DataContract namespace keeps the
 * enum identical on both ends of WCF calls.
 */
using System.Runtime.Serialization;

namespace Ixdevia.Enterprise.OnlinePatch.Application
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Ixdevia.Enterprise.OnlinePatch.Application")]
    public enum Mode
    {
        [EnumMember]
        Server,
        [EnumMember]
        Client,
        [EnumMember]
        Unknown,
        [EnumMember]
        PackageCreation
    }
}
