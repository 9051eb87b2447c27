/*
 * Wraps one background (BITS) download of an upgrade file. The constructor restores a job by the
 * id stored in config, or Start creates one when none is held. Callers then poll TryToComplete
 * until it stops returning InProgress. A finished download is checked against its checksum, and
 * the job is released so another can be started. The single _job field is the shared state: the
 * byte, status and product getters and Pause/Resume/Cancel read it under _syncRoot. Progress and
 * status events are raised again with this manager as the sender.
 */
using System;
using System.IO;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService {
    public class DownloadManager : IDownloadManager {
        /// <summary>
        /// Lock taken by the getters and by Pause/Resume/Cancel around reads of _job.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly IFileSystem _disk;
        private readonly IBitsDownloader _bits;
        /// <summary>
        /// Current job, or null when none is held; at most one exists at a time, because Start
        /// refuses while it is set.
        /// </summary>
        private IBitsDownloadJob _job;

        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.DownloadMgr", "DlMgr");

        public DownloadManager(IFileSystem disk, IOlpConfig config, IBitsDownloader bitsDownloader) {
            if (disk == null) {
                throw new ArgumentNullException("disk");
            }
            if (config == null) {
                throw new ArgumentNullException("config");
            }
            if (bitsDownloader == null) {
                throw new ArgumentNullException("bitsDownloader");
            }
            _disk = disk;
            _bits = bitsDownloader;

            // Subscribed once for the manager's lifetime; each downloader progress event is raised
            // again as Progress with empty args.
            _bits.ProgressUpdated += (sender, args) => {
                 var handler = Progress;
                if (handler != null) {
                    handler(this, EventArgs.Empty);
                }
            };

            // Picks up a job left from an earlier run; SetJob drops it if it is already in Error.
            var jobId = config.BitsJobId;
            SetJob(_bits.GetJobById(jobId));
            if (_job != null && _job.DownloadStatus == DownloadStatus.Downloading) {
                Log.Info("Bits download job for {0} is pending", _job.DestinationPath);
            }
        }

        public long DownloadedBytes {
            get {
                lock (_syncRoot) {
                    // Reports 0 when no job is held, like TotalBytes.
                    return _job == null ? 0 : _job.DownloadedBytes;
                }

            }
        }

        public long TotalBytes {
            get {
                lock (_syncRoot) {
                    return _job == null ? 0 : _job.TotalBytes;
                }
            }
        }

        public bool InProgress {
            // True for any held job, paused or finished-but-unchecked included, and read without
            // the lock.
            get { return _job != null; }
        }

        public DownloadStatus DownloadStatus {
            get {
                lock (_syncRoot) {
                    return _job == null ? DownloadStatus.NotFound : _job.DownloadStatus;
                }
            }
        }

        public Application.SupportedProduct Product {
            get
            {
                lock (_syncRoot)
                {
                    // No job, or a stored product of 0, maps to SENTINEL; any other value is cast
                    // back from the int that Start passed as (int)product.
                    return _job == null || _job.Product == 0 ? Application.SupportedProduct.SENTINEL : (Application.SupportedProduct)_job.Product;
                }
            }
        }

        public bool Start(string filename, string uri, string checksum, Application.SupportedProduct product) {
            // An existing job is left untouched and the call reports false.
            if (_job != null) {
                return false;
            }
            var destination = Path.Combine(Constants.PendingUpgradePath, filename);
            var job = _bits.CreateDownload(destination, uri, checksum, (int)product);
            SetJob(job);
            // False if the downloader returned null or SetJob discarded the job as already
            // errored.
            return _job != null;
        }

        public DownloadCompletionStatus TryToComplete()
        {
            using (var trace = Log.DebugScoped("TryToComplete"))
            {
                // Polling with no job counts as Failed rather than throwing.
                if (_job == null)
                {
                    trace.Result = "InProgress: Download not started!";
                    return DownloadCompletionStatus.Failed;
                }

                switch (_job.DownloadStatus)
                {
                    // A paused job stays held, so it can be resumed or cancelled later.
                    case DownloadStatus.Downloading:
                    case DownloadStatus.Paused:
                        trace.Result = "InProgress: " + _job.DownloadStatus;
                        return DownloadCompletionStatus.InProgress;

                    case DownloadStatus.Error:
                    case DownloadStatus.Cancelled:
                        trace.Result = "Failed: " + _job.DownloadStatus;
                        // The failed job is released so a later Start can create a new one.
                        ResetJob();
                        return DownloadCompletionStatus.Failed;

                    case DownloadStatus.Downloaded:
                        // Checks the downloaded file on disk against the job's checksum; the job
                        // is released whatever the result, and only a match yields Success.
                        var success = _bits.VerifyChecksum(_disk, _job);
                        ResetJob();
                        trace.Result = success ? "true: Download complete" : "false: Checksum failed";
                        return success ? DownloadCompletionStatus.Success : DownloadCompletionStatus.Failed;

                    case DownloadStatus.NotFound:
                    default:
                        // NotFound, or any status not listed, throws instead of being reported.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public void Pause() {
            lock (_syncRoot) {
                if (_job != null) {
                    _job.Pause();
                }
            }
        }

        public void Resume() {
            lock (_syncRoot) {
                if (_job != null) {
                    _job.Resume();
                }
            }
        }

        public void Cancel() {
            lock (_syncRoot) {
                if (_job != null) {
                    _job.Cancel();
                }
            }
        }

        public void Dispose() {
            // The job is released before the downloader that created it.
            ResetJob();
            _bits.Dispose();
        }

        /// <summary>
        /// Raised only for events from the job currently held, with the job's own args.
        /// </summary>
        public event EventHandler<EventArgs> StatusChanged;
        public event EventHandler<EventArgs> Progress;


        private void SetJob(IBitsDownloadJob job) {
            _job = job;
            if (_job == null)
            {
                return;
            }
            // if we load up a job that is already in an error state, we discard it
            if (_job.DownloadStatus == DownloadStatus.Error)
            {
                // An errored job is disposed and not kept, leaving _job null so Start can create a
                // new one.
                _job.Dispose();
                _job = null;
            }
            else
            {
                EventHandler<EventArgs> onStatusChanged = null;
                // Declared before it is assigned so the lambda can unsubscribe itself.
                onStatusChanged = (sender, args) =>
                {
                    // Events from a job that has since been reset or replaced are ignored, so they
                    // never reach StatusChanged.
                    if (sender != _job)
                    {
                        return;
                    }

                    var handler = StatusChanged;
                    if (handler != null)
                    {
                        handler(this, args);
                    }

                    // Downloaded and Error end this job's event flow here, and the job is
                    // disposed inside the handler; TryToComplete still reads _job afterwards,
                    // so the fields it uses must stay readable after disposal. The job is read
                    // from the parameter, as a handler above may already have let go of it.
                    if (job.DownloadStatus == DownloadStatus.Downloaded || job.DownloadStatus == DownloadStatus.Error)
                    {
                        job.StatusChanged -= onStatusChanged;
                        job.Dispose();
                    }
                };
                _job.StatusChanged += onStatusChanged;
            }
        }

        /// <summary>
        /// Does nothing when no job is held; otherwise disposes the job and clears the field.
        /// </summary>
        private void ResetJob() {
            if (_job == null) {
                return;
            }
            _job.Dispose();
            _job = null;
        }
    }
}
