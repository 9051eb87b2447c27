/*
 * BITS job type with a single member, download, valued zero.
 */
namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
	internal enum BG_JOB_TYPE
	{
		BG_JOB_TYPE_DOWNLOAD
	}
}
