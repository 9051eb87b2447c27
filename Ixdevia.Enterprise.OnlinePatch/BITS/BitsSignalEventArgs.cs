/*
 * Carries one InputSignal to event handlers; it is set in the constructor and cannot be changed
 * afterwards.
 */
using System;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    public class BitsSignalEventArgs : EventArgs
    {
        public InputSignal Signal { get; private set; }

        public BitsSignalEventArgs(InputSignal signal)
        {
            Signal = signal;
        }
    }
}
