/*
 * BITS job priorities, numbered by declaration order from zero.
 */
namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
	internal enum BG_JOB_PRIORITY
	{
		BG_JOB_PRIORITY_FOREGROUND,
		BG_JOB_PRIORITY_HIGH,
		BG_JOB_PRIORITY_NORMAL,
		BG_JOB_PRIORITY_LOW
	}
}
