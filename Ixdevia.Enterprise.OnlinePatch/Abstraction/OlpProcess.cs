/*
 * Wraps a System.Diagnostics.Process behind IProcess so callers work through an interface, and
 * most members pass straight through to the wrapped process. The Exited event is relayed from
 * construction onward. Output and error lines are relayed only after BeginOutputReadLine or
 * BeginErrorReadLine hooks the matching event. Relayed events keep the original sender and
 * arguments. Dispose releases the process and detaches all three relays.
 */
using System;
using System.Diagnostics;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public class OlpProcess: IProcess
    {
        readonly Process _process;

        public event EventHandler<EventArgs> Exited;
        public event DataReceivedEventHandler OutputDataReceived;
        public event DataReceivedEventHandler ErrorDataReceived;

        /// <summary>
        /// A null process throws ArgumentNullException. Exited is hooked at once, but the
        /// underlying Process raises it only after EnableRaisingEvents is set to true.
        /// </summary>
        public OlpProcess(Process process)
        {
            if (process == null)
                throw new ArgumentNullException("process");

            _process = process;
            _process.Exited += OnExited;
        }

        #region IProcess Members

        public int Id { get { return _process.Id; } }

        public int SessionId { get { return _process.SessionId; } }

        public string ProcessName { get { return _process.ProcessName; } }

        /// <summary>
        /// Process.ExitCode throws InvalidOperationException until the process has exited, so check
        /// HasExited or wait first.
        /// </summary>
        public int ExitCode { get { return _process.ExitCode; } }

        public bool HasExited { get { return _process.HasExited; } }

        public bool EnableRaisingEvents
        {
            get { return _process.EnableRaisingEvents; }
            set { _process.EnableRaisingEvents = value; }
        }

        public ProcessStartInfo StartInfo { get { return _process.StartInfo; } }

        public void Start()
        {
            _process.Start();
        }

        public void Kill()
        {
            _process.Kill();
        }

        public void WaitForExit()
        {
            _process.WaitForExit();
        }

        /// <summary>
        /// The bool returned by Process.WaitForExit(int) is dropped, so after a timeout the caller
        /// must read HasExited to learn whether the process actually ended.
        /// </summary>
        public void WaitForExit(int timeoutMs)
        {
            _process.WaitForExit(timeoutMs);
        }

        public void BeginOutputReadLine()
        {
            // The relay is attached before reading starts, so the first lines delivered by the
            // asynchronous reader already reach OutputDataReceived.
            _process.OutputDataReceived += OnOutputDataReceived;
            _process.BeginOutputReadLine();
        }

        public void BeginErrorReadLine()
        {
            _process.ErrorDataReceived += OnErrorDataReceived;
            _process.BeginErrorReadLine();
        }

        #endregion

        private void OnExited(object sender, EventArgs args)
        {
            // Copying the delegate to a local keeps a concurrent unsubscribe from turning it null
            // between the check and the call; the same pattern is used in the two handlers below.
            var handler = Exited;
            if (handler != null) handler(sender, args);
        }

        private void OnOutputDataReceived(object sender, DataReceivedEventArgs args)
        {
            var handler = OutputDataReceived;
            if (handler != null) handler(sender, args);
        }

        private void OnErrorDataReceived(object sender, DataReceivedEventArgs args)
        {
            var handler = ErrorDataReceived;
            if (handler != null) handler(sender, args);
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose releases the process and then removes the three relay handlers, so this wrapper
        /// no longer forwards events from it.
        /// </summary>
        public void Dispose()
        {
            _process.Dispose();
            _process.OutputDataReceived -= OnOutputDataReceived;
            _process.ErrorDataReceived -= OnErrorDataReceived;
            _process.Exited -= OnExited;
        }

        #endregion
    }
}
