/*
 * Turns a byte count into bytes, KB or MB text, using 1024 steps and two-decimal rounding.
 */
using System;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    /// <summary>
    /// Utility methods that are useful across the application go here
    /// </summary>
    static class Util
    {
        public static string SizeToFriendlyString(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes + Strings.Get("Bytes");
            }
            else
            {
                var kb = Math.Round((double)bytes / 1024, 2);
                if (kb < 1024)
                {
                    return kb + Strings.Get("KB");
                }
                else
                {
                    // The MB value is taken from the already rounded KB value; for example,
                    // 1572864 bytes gives kb = 1536 and then mb = 1.5.
                    var mb = Math.Round(kb / 1024, 2);
                    return mb + Strings.Get("MB");
                }
            }
        }
    }
}
