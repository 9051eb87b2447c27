using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// Static utility class for signalling between processes using Windows semaphores.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "Typically used in lambda expressions.")]
    public static class InterprocessHandover
    {
        private static readonly Log.OnlinePatchTrace Log = new Log.OnlinePatchTrace("OLP.InterprocessHandover", "OLP.InterProc");

        /// <summary>
        /// Initializes a mutex with the specified <paramref name="mutexName"/> and executes the <paramref name="successFunc"/> if successful. 
        /// If an existing mutex already exists the <paramref name="failFunc"/> is executed and its return value is returned from this method.
        /// </summary>  
        public static T WithMutex<T>(string mutexName, Func<T> failFunc, Func<T> successFunc)
        {
            bool created = false;
            Mutex mutex = null;
            try
            {
                // Passing initiallyOwned true means this call owns the mutex only when created
                // comes back true. If another process already holds the name, created is false and
                // the fail branch runs at once instead of waiting.
                mutex = new Mutex(true, mutexName, out created);
                return created ? successFunc() : failFunc();
            }
            finally
            {
                // Release only when this call created and so owns the mutex. Releasing a mutex the
                // thread does not own throws ApplicationException.
                if (created && mutex != null)
                {
                    mutex.ReleaseMutex();
                }

                if (mutex != null)
                {
                    mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns a value indicating whether a mutex is locked.
        /// </summary>
        public static bool IsMutexLocked(string mutexName)
        {
            bool semaphoreIsAvailable;
            // The out flag is true when this call created the named event. False means another
            // process still holds a handle under this name, which is read as locked. Disposing
            // drops this probe's own handle straight away.
            using (new EventWaitHandle(false, EventResetMode.ManualReset, mutexName, out semaphoreIsAvailable))
            {
                return !semaphoreIsAvailable;
            }
        }

        /// <summary>
        /// Locks the specified mutex globally.
        /// If not possible the method returns null.
        /// </summary>
        /// <returns>A disposable object which if it is not disposed the mutex stays locked.</returns>
        public static IDisposable LockMutex(string mutexName)
        {
            bool semaphoreIsAvailable;
            // The returned handle keeps the name alive, so the lock lasts until the caller
            // disposes it.
            var ewh = new EventWaitHandle(false, EventResetMode.ManualReset, mutexName, out semaphoreIsAvailable);
            if (!semaphoreIsAvailable)
            {
                // Close the handle when the name already existed, so a failed attempt does not
                // keep the name alive itself.
                ewh.Close();
            }
            return (semaphoreIsAvailable ? ewh : null);
        }

        /// <summary>
        /// Waits for semaphore for the specified number of seconds. If <paramref name="cancelEvent"/> is signaled the wait is aborted.
        /// </summary>
        /// <returns>True if the semaphore was signaled by another process else false.</returns>
        public static bool WaitForSemaphore(string semaphoreName, int timeout, WaitHandle cancelEvent)
        {
            // With an initial count of 0 and a maximum of 1, the wait only succeeds after another
            // process calls Release once. A second Release before the first is consumed throws
            // SemaphoreFullException.
            using (var sem = new Semaphore(0, 1, semaphoreName))
            {
                return WaitForSemaphore(sem, semaphoreName, timeout, cancelEvent);
            }
        }

        /// <summary>
        /// Waits for semaphore for the specified number of seconds. If <paramref name="cancelEvent"/> is signaled the wait is aborted.
        /// </summary>
        /// <returns>True if the semaphore was signaled by another process else false.</returns>
        public static bool WaitForSemaphore(Semaphore semaphore, string semaphoreName, int timeout, WaitHandle cancelEvent)
        {
            // The timeout is in milliseconds, so 30000 is logged as 30 s.
            Log.Debug("Waiting for semaphore \"{0}\" (timeout {1} s)", semaphoreName, timeout / 1000);
            var handles = cancelEvent == null
                ? new[] { semaphore }
                : new[] { semaphore, cancelEvent };
            // WaitAny returns the index of the signalled handle, so 0 is the semaphore and 1 is
            // the cancel event. WaitHandle.WaitTimeout falls to the default branch. If both
            // handles are signalled, the lower index wins.
            var semResult = WaitHandle.WaitAny(handles, timeout);
            switch (semResult)
            {
                case 0:
                    Log.Debug("Semaphore \"{0}\" was signaled", semaphoreName);
                    return true;
                case 1:
                    Log.Debug("Semaphore wait on \"{0}\" was cancelled", semaphoreName);
                    break;
                default:
                    Log.Error("Timeout waiting for semaphore \"{0}\" after {1} ms", semaphoreName, timeout);
                    break;
            }
            return false;
        }

        /// <summary>
        /// The default amount of attempts to open a specified semaphore before timing out.
        /// </summary>
        private const int DefaultSignalAttemptCount = 100;

        /// <summary>
        /// The default amount of time to wait between attempts to open a specified semaphore.
        /// </summary>
        private const int DefaultSignalAttemptIntervalMs = 500;

        /// <summary>
        /// Attempts to signal a semaphore with the specified <paramref name="semaphoreName"/> until signaled successfully or until the default amount of times has been reached.
        /// </summary>
        /// <returns>True if the semaphore was signaled.</returns>
        public static bool SignalSemaphore(string semaphoreName)
        {
            // With the defaults, 100 attempts 500 ms apart retry for about 50 seconds.
            return SignalSemaphore(semaphoreName, DefaultSignalAttemptCount, DefaultSignalAttemptIntervalMs);
        }

        /// <summary>
        /// Attempts to signal a semaphore with the specified <paramref name="semaphoreName"/> until signaled successfully or until the <paramref name="maxAttempts"/> number of times has been reached.
        /// </summary>
        /// <returns>True if the semaphore was signaled.</returns>
        public static bool SignalSemaphore(string semaphoreName, int maxAttempts)
        {
            return SignalSemaphore(semaphoreName, maxAttempts, DefaultSignalAttemptIntervalMs);
        }

        /// <summary>
        /// Attempts to signal a semaphore with the specified <paramref name="semaphoreName"/> until signaled successfully or until the <paramref name="maxAttempts"/> number of times has been reached.
        /// There will be <paramref name="attemptWaitIntervalMs"/> between each attempt.
        /// </summary>
        /// <returns>True if the semaphore was signaled.</returns>
        public static bool SignalSemaphore(string semaphoreName, int maxAttempts, int attemptWaitIntervalMs)
        {
            for (int i = 0; i < maxAttempts; i++)
            {
                try
                {
                    // OpenExisting throws WaitHandleCannotBeOpenedException until the waiting side
                    // has created the semaphore, which is why the loop retries.
                    using (Semaphore sem = Semaphore.OpenExisting(semaphoreName))
                    {
                        sem.Release();
                        Log.Debug("Signaled semaphore \"{0}\"", semaphoreName);
                        return true;
                    }
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // With a single attempt there is no later try, so sleeping would only delay
                    // the false result.
                    if (maxAttempts > 1)
                    {
                        // Maybe not yet created...
                        Thread.Sleep(attemptWaitIntervalMs);
                    }
                }
                catch (SemaphoreFullException)
                {
                    // The maximum count of 1 is already reached, so retrying cannot succeed until
                    // the waiter consumes the signal.
                    Log.Error("Tried to signal semaphore \"{0}\", but it has already been signaled", semaphoreName);
                    return false;
                }
            }
            if (maxAttempts > 1)
            {
                // With the defaults this logs 100 * 500 / 1000 = 50 seconds.
                Log.Warn("Tried to signal semaphore \"{0}\", but it was not created within {1} seconds", semaphoreName, maxAttempts * attemptWaitIntervalMs / 1000);
            }
            return false;
        }
    }
}
