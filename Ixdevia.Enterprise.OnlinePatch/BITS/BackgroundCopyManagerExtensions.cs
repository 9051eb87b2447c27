/*
 * Runs a callback against a BITS job found by its id and returns the callback's result.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    internal static class BackgroundCopyManagerExtensions
    {
        public static T WithJob<T>(this IBackgroundCopyManager bitsManager, Guid id, Func<IBackgroundCopyJob, T> func)
        {
            IBackgroundCopyJob bitsJob = null;

            try
            {
                bitsManager.GetJob(ref id, out bitsJob);

                return func(bitsJob);
            }
            finally
            {
                if (bitsJob != null)
                {
                    // The finally block releases the job's COM reference even when GetJob or the
                    // callback throws. The exception still reaches the caller.
                    Marshal.ReleaseComObject(bitsJob);
                }
            }
        }
    }
}
