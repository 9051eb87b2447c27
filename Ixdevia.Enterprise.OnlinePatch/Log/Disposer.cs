/*
 * Runs the constructor's action on every Dispose call, so a using block ends by running it; a
 * default value has no action and throws.
 */
using System;

namespace Ixdevia.Enterprise.OnlinePatch.Log
{
    /// <summary>
    /// auto running action on IDisposable
    /// </summary>
    public struct Disposer : IDisposable
    {
        readonly Action _action;

        public Disposer(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            _action = action;
        }

        public void Dispose()
        {
            _action();
        }
    }
}
