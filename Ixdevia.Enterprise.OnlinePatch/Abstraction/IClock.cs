/*
 * Gives the current time in offset, local and UTC forms, plus sleep by milliseconds or interval.
 */
using System;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public interface IClock
    {
        DateTimeOffset OffsetNow { get; }
        DateTime LocalNow { get; }
        DateTime UtcNow { get; }

        void Sleep(int milliseconds);
        void Sleep(TimeSpan interval);
    }
}
