/*
 * STAND-IN for Windows' Background Intelligent Transfer Service (BITS), which can't be had off
 * Windows. It holds the COM shapes that 002's BitsDownloader and BackgroundCopyManagerExtensions
 * call (only those members) and a managed BackgroundCopyManager that does the service's work in
 * this process: each job downloads its one file over http or https on a background thread into a
 * temporary file beside the destination, keeps the file only on Complete(), removes it on
 * Cancel(), stops on Suspend() and carries on from where it stopped on Resume(). Jobs live as long
 * as the process (the real service keeps them across restarts). Compiled into the shared library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct _BG_JOB_PROGRESS
    {
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public uint FilesTotal;
        public uint FilesTransferred;
    }

    internal interface IBackgroundCopyManager
    {
        void CreateJob(string displayName, BG_JOB_TYPE type, out Guid jobId, out IBackgroundCopyJob job);
        void GetJob(ref Guid jobId, out IBackgroundCopyJob job);
    }

    internal interface IBackgroundCopyJob
    {
        void AddFile(string remoteUrl, string localName);
        void Suspend();
        void Resume();
        void Cancel();
        void Complete();
        void GetProgress(out _BG_JOB_PROGRESS progress);
        void GetState(out BG_JOB_STATE state);
        void GetError(out IBackgroundCopyError error);
        void SetDescription(string description);
        void SetMinimumRetryDelay(uint seconds);
        void SetNoProgressTimeout(uint seconds);
        void GetErrorCount(out uint errors);
    }

    internal interface IBackgroundCopyError
    {
        void GetError(out BG_ERROR_CONTEXT context, out int code);
        void GetErrorDescription(uint languageId, out string description);
    }

    /// <summary>
    /// The framework's Marshal.ReleaseComObject refuses an object that is not a COM object, and the
    /// stand-in's objects are managed ones: they have nothing to release. A real COM object still
    /// goes to the framework.
    /// </summary>
    internal static class Marshal
    {
        public static int ReleaseComObject(object o)
        {
            return System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;
        }
    }

    internal class BackgroundCopyManager : IBackgroundCopyManager
    {
        /// <summary>BG_E_NOT_FOUND: the requested job was not found.</summary>
        internal const int NotFoundCode = unchecked((int)0x80200001);

        private static readonly Dictionary<Guid, BackgroundCopyJob> Jobs = new Dictionary<Guid, BackgroundCopyJob>();

        public void CreateJob(string displayName, BG_JOB_TYPE type, out Guid jobId, out IBackgroundCopyJob job)
        {
            var copyJob = new BackgroundCopyJob(Guid.NewGuid());
            lock (Jobs)
            {
                Jobs.Add(copyJob.Id, copyJob);
            }
            jobId = copyJob.Id;
            job = copyJob;
        }

        public void GetJob(ref Guid jobId, out IBackgroundCopyJob job)
        {
            BackgroundCopyJob copyJob;
            lock (Jobs)
            {
                if (!Jobs.TryGetValue(jobId, out copyJob))
                {
                    throw new COMException("The requested job was not found.", NotFoundCode);
                }
            }
            job = copyJob;
        }

        /// <summary>
        /// A completed or cancelled job leaves the service, as in BITS.
        /// </summary>
        internal static void Forget(Guid jobId)
        {
            lock (Jobs)
            {
                Jobs.Remove(jobId);
            }
        }
    }

    internal class BackgroundCopyJob : IBackgroundCopyJob
    {
        private const int HttpErrorBase = unchecked((int)0x80190000);
        private const int ConnectionErrorCode = unchecked((int)0x80072EFD);

        private readonly object _sync = new object();
        private string _remoteUrl;
        private string _localName;
        private string _tempName;
        private BG_JOB_STATE _state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
        private long _bytesTotal = -1;
        private long _bytesTransferred;
        private uint _errorCount;
        private BackgroundCopyError _error;
        private uint _retryDelaySeconds = 600;
        private uint _noProgressTimeoutSeconds = 1209600;
        private DateTime _lastProgress = DateTime.UtcNow;
        private Thread _worker;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);

        internal BackgroundCopyJob(Guid id)
        {
            Id = id;
        }

        internal Guid Id { get; private set; }

        public void AddFile(string remoteUrl, string localName)
        {
            lock (_sync)
            {
                _remoteUrl = remoteUrl;
                _localName = localName;
                _tempName = Path.Combine(Path.GetDirectoryName(localName), "BIT" + Id.ToString("N").Substring(0, 8) + ".tmp");
            }
        }

        public void SetDescription(string description)
        {
        }

        public void SetMinimumRetryDelay(uint seconds)
        {
            _retryDelaySeconds = seconds;
        }

        public void SetNoProgressTimeout(uint seconds)
        {
            _noProgressTimeoutSeconds = seconds;
        }

        public void Resume()
        {
            lock (_sync)
            {
                if (_remoteUrl == null)
                {
                    throw new COMException("The job contains no files.", unchecked((int)0x80200002));
                }
                if (_state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || IsFinal)
                {
                    return;
                }
                _state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
                _lastProgress = DateTime.UtcNow;
                if (_worker == null)
                {
                    _worker = new Thread(Transfer) { IsBackground = true, Name = "BITS job " + Id };
                    _worker.Start();
                }
                _wake.Set();
            }
        }

        public void Suspend()
        {
            lock (_sync)
            {
                if (!IsFinal)
                {
                    _state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
                    _wake.Set();
                }
            }
        }

        public void Cancel()
        {
            lock (_sync)
            {
                _state = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
                _wake.Set();
                DeleteTemp();
            }
            BackgroundCopyManager.Forget(Id);
        }

        /// <summary>
        /// Keeps the file when it was transferred whole; a partial file is discarded.
        /// </summary>
        public void Complete()
        {
            lock (_sync)
            {
                if (_state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                {
                    if (File.Exists(_localName))
                    {
                        File.Delete(_localName);
                    }
                    File.Move(_tempName, _localName);
                }
                else
                {
                    DeleteTemp();
                }
                _state = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
                _wake.Set();
            }
            BackgroundCopyManager.Forget(Id);
        }

        public void GetProgress(out _BG_JOB_PROGRESS progress)
        {
            lock (_sync)
            {
                progress = new _BG_JOB_PROGRESS
                {
                    BytesTotal = _bytesTotal < 0 ? ulong.MaxValue : (ulong)_bytesTotal,
                    BytesTransferred = (ulong)_bytesTransferred,
                    FilesTotal = 1,
                    FilesTransferred = _state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED ? 1u : 0u
                };
            }
        }

        public void GetState(out BG_JOB_STATE state)
        {
            lock (_sync)
            {
                state = _state;
            }
        }

        public void GetErrorCount(out uint errors)
        {
            errors = _errorCount;
        }

        public void GetError(out IBackgroundCopyError error)
        {
            lock (_sync)
            {
                if (_error == null)
                {
                    throw new COMException("The job has no error.", unchecked((int)0x80200012));
                }
                error = _error;
            }
        }

        private bool IsFinal
        {
            get { return _state == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED || _state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED; }
        }

        private bool ShouldTransfer
        {
            get
            {
                lock (_sync)
                {
                    return _state == BG_JOB_STATE.BG_JOB_STATE_QUEUED || _state == BG_JOB_STATE.BG_JOB_STATE_CONNECTING
                        || _state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING || _state == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR;
                }
            }
        }

        private void DeleteTemp()
        {
            if (_tempName != null && File.Exists(_tempName))
            {
                File.Delete(_tempName);
            }
        }

        private void SetState(BG_JOB_STATE state)
        {
            lock (_sync)
            {
                // Suspend, Cancel and Complete from another thread win over the transfer's own
                // state changes.
                if (ShouldTransfer)
                {
                    _state = state;
                }
            }
        }

        private void Fail(BG_JOB_STATE state, BG_ERROR_CONTEXT context, int code, string description)
        {
            lock (_sync)
            {
                _errorCount++;
                _error = new BackgroundCopyError(context, code, description);
                SetState(state);
            }
        }

        /// <summary>
        /// Runs for the life of the job: transfers while the job is queued, waits while it is
        /// suspended, and retries a transient error after the minimum retry delay until no progress
        /// has been made for the no-progress timeout.
        /// </summary>
        private void Transfer()
        {
            while (true)
            {
                BG_JOB_STATE state;
                lock (_sync)
                {
                    state = _state;
                    if (IsFinal || state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || state == BG_JOB_STATE.BG_JOB_STATE_ERROR)
                    {
                        // A transfer that was writing when the job was cancelled may have left its file.
                        if (state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                        {
                            DeleteTemp();
                        }
                        _worker = null;
                        return;
                    }
                }
                if (state == BG_JOB_STATE.BG_JOB_STATE_SUSPENDED)
                {
                    _wake.WaitOne();
                    continue;
                }
                if (state == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
                {
                    if ((DateTime.UtcNow - _lastProgress).TotalSeconds >= _noProgressTimeoutSeconds)
                    {
                        SetState(BG_JOB_STATE.BG_JOB_STATE_ERROR);
                        continue;
                    }
                    _wake.WaitOne(TimeSpan.FromSeconds(_retryDelaySeconds));
                    SetState(BG_JOB_STATE.BG_JOB_STATE_QUEUED);
                    continue;
                }
                TransferOnce();
            }
        }

        private void TransferOnce()
        {
            SetState(BG_JOB_STATE.BG_JOB_STATE_CONNECTING);
            try
            {
                var offset = File.Exists(_tempName) ? new FileInfo(_tempName).Length : 0;
                var request = (HttpWebRequest)WebRequest.Create(_remoteUrl);
                if (offset > 0)
                {
                    request.AddRange(offset);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // A server that ignores the range sends the whole file again.
                    var append = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                    lock (_sync)
                    {
                        _bytesTransferred = append ? offset : 0;
                        _bytesTotal = response.ContentLength < 0 ? -1 : _bytesTransferred + response.ContentLength;
                    }
                    SetState(BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING);
                    using (var input = response.GetResponseStream())
                    using (var output = new FileStream(_tempName, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        var buffer = new byte[64 * 1024];
                        int read;
                        while (ShouldTransfer && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            lock (_sync)
                            {
                                _bytesTransferred += read;
                                _lastProgress = DateTime.UtcNow;
                            }
                        }
                    }
                    lock (_sync)
                    {
                        if (ShouldTransfer)
                        {
                            _bytesTotal = _bytesTransferred;
                            _state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    var status = (int)response.StatusCode;
                    response.Close();
                    // Client errors (404 and the like) are final; server errors are retried.
                    Fail(status >= 400 && status < 500 ? BG_JOB_STATE.BG_JOB_STATE_ERROR : BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR,
                        BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE, HttpErrorBase + status,
                        string.Format("HTTP status {0}: {1}", status, response.StatusDescription));
                }
                else
                {
                    Fail(BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR, BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT, ConnectionErrorCode, ex.Message);
                }
            }
            catch (IOException ex)
            {
                Fail(BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR, BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE, ex.HResult, ex.Message);
            }
            catch (Exception ex)
            {
                Fail(BG_JOB_STATE.BG_JOB_STATE_ERROR, BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_UNKNOWN, ex.HResult, ex.Message);
            }
        }
    }

    internal class BackgroundCopyError : IBackgroundCopyError
    {
        private readonly BG_ERROR_CONTEXT _context;
        private readonly int _code;
        private readonly string _description;

        internal BackgroundCopyError(BG_ERROR_CONTEXT context, int code, string description)
        {
            _context = context;
            _code = code;
            _description = description;
        }

        public void GetError(out BG_ERROR_CONTEXT context, out int code)
        {
            context = _context;
            code = _code;
        }

        public void GetErrorDescription(uint languageId, out string description)
        {
            description = _description;
        }
    }
}
