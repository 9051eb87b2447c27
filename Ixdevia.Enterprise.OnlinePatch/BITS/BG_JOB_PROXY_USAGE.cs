/*
 * BITS proxy usage options, numbered by declaration order from zero.
 */
namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
	internal enum BG_JOB_PROXY_USAGE
	{
		BG_JOB_PROXY_USAGE_PRECONFIG,
		BG_JOB_PROXY_USAGE_NO_PROXY,
		BG_JOB_PROXY_USAGE_OVERRIDE
	}
}
