/*
 * Products that can be updated, with explicit numbers for each. default(SupportedProduct) is 0,
 * which names no member.
 */
using System.Runtime.Serialization;

namespace Ixdevia.Enterprise.OnlinePatch.Application
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Ixdevia.Enterprise.OnlinePatch.Application")]
	public enum SupportedProduct
	{
        [EnumMember]
		POS = 7,
        [EnumMember]
		OnlineBackup = 14,
        [EnumMember]
		UpgradeService = 24,
        [EnumMember]
		SENTINEL = 25
	}
}
