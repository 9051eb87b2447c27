/*
 * Wraps a System.Threading.Thread so that every thread started through it is recorded under one
 * lock in two static maps, keyed by Thread object and by managed id, along with the thread that
 * constructed it as its parent. The wrapped body first sets the trace clock value captured at
 * construction, then runs the caller's delegate, and finally logs the exit and drops the id entry.
 * Threads not made here are wrapped on demand by CurrentThread without a parent, so they become
 * the roots of the tree. AbortChildren and DumpThreadInfo both walk this parent-to-children tree.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public class OlpThread : IEquatable<OlpThread>
    {
        /// <summary>
        /// Guards both maps and every wrapper's _children list.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<Thread, OlpThread> CacheByThread = new Dictionary<Thread, OlpThread>();
        /// <summary>
        /// Filled at construction, before the thread starts, because the managed id already exists
        /// then; the exit handler removes the entry, while CacheByThread keeps it.
        /// </summary>
        private static readonly Dictionary<int, OlpThread> CacheById = new Dictionary<int, OlpThread>();
        private static readonly ITracer Log = new OnlinePatchTrace("OlpThread", "OlpThread");

        private readonly List<OlpThread> _children = new List<OlpThread>();
        /// <summary>
        /// Null only for wrappers made by the private constructor, which is what makes them roots
        /// in DumpThreadInfo.
        /// </summary>
        private readonly OlpThread _parent;
        private readonly Thread _thread;
        /// <summary>
        /// Holds the stack of whoever called Start, not of the constructor.
        /// </summary>
        private string _creationStack;

        /// <summary>
        /// The argument passed to the parameterized delegate is discarded.
        /// </summary>
        public OlpThread(ThreadStart threadStart)
            : this(_ => { threadStart(); })
        {
        }

        public OlpThread(ParameterizedThreadStart threadStart)
        {
            // Read on the constructing thread; the lambda assigns this captured value inside the
            // new thread before the delegate runs.
            var traceClock = TraceClock.Clock;
            _thread = new Thread(_ =>
                                     {
                                         TraceClock.Clock = traceClock;
                                         try
                                         {
                                             threadStart(_);
                                         }
                                         finally
                                         {
                                             // Being in finally, the log and removal also happen
                                             // when the delegate throws or the thread is aborted.
                                             lock (SyncRoot)
                                             {
                                                 Log.Info("Thread {0:x} exited", ManagedThreadId);
                                                 CacheById.Remove(_thread.ManagedThreadId);
                                             }
                                         }
                                     });
            
            lock (SyncRoot)
            {
                CacheByThread[_thread] = this;
                CacheById[_thread.ManagedThreadId] = this;
                // The parent is the thread running this constructor, even if another thread later
                // calls Start. CurrentThread takes SyncRoot again, which works because Monitor
                // locks are reentrant.
                _parent = CurrentThread;
                _parent._children.Add(this);
                Log.Info("Thread {0:x} created as child of {1:x}", ManagedThreadId, _parent.ManagedThreadId);
            }
        }

        /// <summary>
        /// Adopted threads get no parent and are added to no children list.
        /// </summary>
        private OlpThread(Thread thread)
        {
            _thread = thread;
        }

        public override string ToString()
        {
            return string.Format("{0:x} \"{1}\" {2}", ManagedThreadId, Name, _thread.ThreadState);
        }

        public static OlpThread CurrentThread
        {
            get
            {
                lock (SyncRoot)
                {
                    OlpThread result;
                    if (!CacheByThread.TryGetValue(Thread.CurrentThread, out result))
                    {
                        result = new OlpThread(Thread.CurrentThread);
                        CacheByThread[result._thread] = result;
                        CacheById[result._thread.ManagedThreadId] = result;
                    }

                    return result;
                }
            }
        }

        public string Name
        {
            get { return _thread.Name; }
            set
            {
                // Thread.Name can be set only once on .NET Framework; a second set throws before
                // the log line runs.
                _thread.Name = value;
                Log.Info("Thread {0:x} renamed to \"{1}\"", ManagedThreadId, value);
            }
        }

        public int ManagedThreadId
        {
            get { return _thread.ManagedThreadId; }
        }

        public bool IsAlive
        {
            get { return _thread.IsAlive; }
        }

        public void Start()
        {
            _creationStack = Environment.StackTrace;
            _thread.Start();
        }

        public void Start(object parameter)
        {
            _creationStack = Environment.StackTrace;
            _thread.Start(parameter);
        }

        public void Join()
        {
            _thread.Join();
        }

        public bool Join(int timeoutMs)
        {
            return _thread.Join(timeoutMs);
        }

        public bool Join(TimeSpan timeout)
        {
            return _thread.Join(timeout);
        }

        public void Abort()
        {
            // Thread.Abort raises ThreadAbortException in the target thread.
            Log.Warn("Aborting thread {0:x} ({1}), current state {2}", ManagedThreadId, Name, _thread.ThreadState);
            _thread.Abort();
        }

        public void AbortChildren()
        {
            OlpThread[] children;
            lock (SyncRoot)
            {
                // Copying under the lock lets the recursion and aborts run without holding
                // SyncRoot, which exiting threads need for their cleanup.
                children = _children.ToArray();
            }

            foreach (var child in children)
            {
                // Depth-first: for A→B→C, calling this on A aborts C before B.
                child.AbortChildren();

                // Finished children stay in the list, so only live ones are aborted.
                if (child.IsAlive)
                {
                    child.Abort();
                }
            }
        }

        /// <summary>
        /// Reads _children without locking, so it relies on DumpThreadInfo holding SyncRoot. Each
        /// level indents two spaces, so depth 2 gets four.
        /// </summary>
        private static IEnumerable<string> DumpWorker(OlpThread thread, int indent)
        {
            yield return string.Format("{0}{1:x} \"{2}\" {3}", new string(' ', indent*2), thread.ManagedThreadId,
                                       thread.Name, thread._thread.ThreadState);

            foreach (var child in thread._children)
            {
                foreach (var line in DumpWorker(child, indent + 1))
                {
                    yield return line;
                }
            }
        }

        public static IEnumerable<string> DumpThreadInfo()
        {
            // In an iterator, the lock is taken at the first MoveNext and held until enumeration
            // ends or the enumerator is disposed.
            lock (SyncRoot)
            {
                foreach (var kvp in CacheByThread)
                {
                    if (kvp.Value._parent == null)
                    {
                        foreach (var line in DumpWorker(kvp.Value, 0))
                        {
                            yield return line;
                        }
                    }
                }
            }
        }

        #region Equals and GetHashCode Overrides

        public override bool Equals(object other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (ReferenceEquals(other, null))
            {
                return false;
            }

            var that = other as OlpThread;

            return that != null && Equals(that);
        }

        public bool Equals(OlpThread other)
        {
            // Two wrappers are equal when they wrap the same Thread object.
            return !ReferenceEquals(other, null) && other._thread == _thread;
        }

        public static bool operator !=(OlpThread a, OlpThread b)
        {
            // Defined through == so the null handling lives in one place.
            return !(a == b);
        }

        public static bool operator ==(OlpThread a, OlpThread b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (ReferenceEquals(a, null))
            {
                return false;
            }

            if (ReferenceEquals(b, null))
            {
                return false;
            }

            return a.Equals(b);
        }

        public override int GetHashCode()
        {
            if (_thread == null)
            {
                return 0;
            }

            return _thread.GetHashCode();
        }
        #endregion
    }
}
