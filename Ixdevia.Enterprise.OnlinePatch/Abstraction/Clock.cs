/*
 * Supplies the current time and blocking waits through IClock, reading the system clock and
 * calling Thread.Sleep.
 */
using System;
using System.Threading;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public class Clock : IClock
    {
        public DateTimeOffset OffsetNow
        {
            get { return DateTimeOffset.Now; }
        }

        public DateTime LocalNow
        {
            // LocalNow and UtcNow each convert a single OffsetNow reading, so the instant and the
            // offset used for the conversion always match.
            get { return OffsetNow.LocalDateTime; }
        }

        public DateTime UtcNow
        {
            get { return OffsetNow.UtcDateTime; }
        }

        public void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public void Sleep(TimeSpan interval)
        {
            Thread.Sleep(interval);
        }
    }
}
