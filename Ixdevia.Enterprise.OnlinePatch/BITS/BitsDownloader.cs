using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    /// <summary>
    /// Keeps a list of BITS jobs, saves it to the config file, and drives the jobs from one
    /// background thread. Callers and pause, resume, cancel and dispose requests only queue
    /// signals. The thread applies those signals and polls each job's state.
    /// </summary>
    public class BitsDownloader : IBitsDownloader
    {
        private static readonly Log.ITracer Log = Logger.BuildTracer("SC-BITS-Downloader", "BitsDownloader");

        private const int BitsPollingIntervalMs = 1000;
        private const int MinimumRetryDelaySeconds = 60;
        /// <summary>
        /// Thirty minutes, given in seconds. It applies to transient errors other than a full disk.
        /// </summary>
        private const int NoProgressTimeOutSeconds = 30 * 60;

        /// <summary>
        /// HRESULT that BITS returns when the job's Guid no longer exists. The thread then drops
        /// the job from the list.
        /// </summary>
        private const int RequestedJobNotFoundCode = unchecked((int)0x80200001);
        /// <summary>
        /// HRESULT for a full disk. For this case the no-progress timeout drops to the retry delay,
        /// so BITS gives up sooner.
        /// </summary>
        private const int DiskFullCode = unchecked((int)0x80070070);

        /// <summary>
        /// Guards _jobs and _pendingSignals. The background thread takes copies of both under this
        /// lock so it can call into COM without holding it.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly IFileSystem _disk;
        private readonly string _configFilename;
        private readonly OlpThread _downloaderThread;
        private readonly AutoResetEvent _stateUpdated = new AutoResetEvent(false);
        private readonly List<BitsDownloadJob> _jobs = new List<BitsDownloadJob>();
        private readonly Queue<KeyValuePair<BitsDownloadJob, InputSignal>> _pendingSignals = new Queue<KeyValuePair<BitsDownloadJob, InputSignal>>();

        public event EventHandler<EventArgs> ProgressUpdated;

        /// <summary>
        /// Bits downloader. This should only be created by one thread, because of the thread safety.
        ///  
        /// For example, in Online Patch repeating itself each time it is run, it creates a thread. Every to time a this is created, it creates a new thread, hence causing an exception sometimes 
        /// due to race conditions of <see cref="AutoResetEvent"/>. So a single instance should be created by the caller 
        /// </summary>
        /// <param name="disk"></param>
        /// <param name="configFilename"></param>
        public BitsDownloader(IFileSystem disk, string configFilename)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            if (string.IsNullOrEmpty(configFilename))
            {
                throw new ArgumentNullException("configFilename");
            }

            _disk = disk;
            _configFilename = configFilename;

            // Jobs saved by an earlier run are loaded before the thread starts, so the first poll
            // already sees them. Loaded jobs get the same SignalReceived handler as new ones.
            _jobs.AddRange(BitsConfig.Load(_disk, configFilename));
            foreach (var job in _jobs)
            {
                job.SignalReceived += OnJobSignalReceived;
            }

            _downloaderThread = new OlpThread(BackgroundDownloadThread);
            _downloaderThread.Start();
        }

        public IBitsDownloadJob CreateDownload(string destinationPath, string uri, string base64Checksum, int product)
        {
            lock (_syncRoot)
            {
                // The directory must already exist. The method throws instead of creating it.
                var destinationDir = Path.GetDirectoryName(destinationPath);

                if (!_disk.DirectoryExists(destinationDir))
                {
                    throw new DirectoryNotFoundException(string.Format("Destination directory \"{0}\" does not exist", destinationDir));
                }

                var job = new BitsDownloadJob(destinationPath, uri, base64Checksum)
                {
                    Product = product
                };

                IBackgroundCopyManager bitsManager = null;
                IBackgroundCopyJob copyJob = null;
                try
                {
                    bitsManager = (IBackgroundCopyManager)new BackgroundCopyManager();

                    Guid id;

                    // If creating the COM job fails, the job is still added and saved, but it has
                    // status Error and an empty Guid.
                    bitsManager.CreateJob("Application Download", BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out id, out copyJob);

                    job.Guid = id;
                    copyJob.SetDescription("Downloading to \"" + destinationPath + "\" for Ixdevia Upgrader service");
                    copyJob.AddFile(uri, destinationPath);
                    // Resume starts the transfer. A new BITS job stays suspended until it is
                    // resumed.
                    copyJob.Resume();

                    job.DownloadStatus = DownloadStatus.Downloading;

                    Log.Info("BITS download {0} added for {1} ", id, uri);
                }
                catch (Exception ex)
                {
                    Log.Error("Error creating BITS job: {0}", ex);
                    job.DownloadStatus = DownloadStatus.Error;
                    // A job created before the failure would stay suspended in BITS.
                    if (copyJob != null)
                    {
                        copyJob.Cancel();
                    }
                }
                finally
                {
                    if (copyJob != null)
                    {
                        Marshal.ReleaseComObject(copyJob);
                    }

                    if (bitsManager != null)
                    {
                        Marshal.ReleaseComObject(bitsManager);
                    }
                }

                // Register to be notified when the download is in error state so that we can clean up accordingly
                job.SignalReceived += OnJobSignalReceived;

                _jobs.Add(job);

                // The job list is saved before this method returns. A crash after this point still
                // leaves the new Guid on disk.
                BitsConfig.Save(_disk, _configFilename, _jobs);

                // Wakes the thread so it polls the new job at once instead of waiting out its
                // sleep.
                _stateUpdated.Set();

                return job;
            }
        }

        /// <summary>
        /// May run on any caller's thread. It only queues the signal, and the BITS calls happen
        /// later on the background thread.
        /// </summary>
        private void OnJobSignalReceived(object sender, BitsSignalEventArgs e)
        {
            var job = sender as BitsDownloadJob;

            if (job == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                _pendingSignals.Enqueue(new KeyValuePair<BitsDownloadJob, InputSignal>(job, e.Signal));
                _stateUpdated.Set();
            }
        }

        /// <summary>
        /// Returns the job with the specified ID, or null if no job was found.
        /// </summary>
        /// <param name="id"></param>
        /// <returns>The specified job, or null if no job was found with the specified ID.</returns>
        public IBitsDownloadJob GetJobById(Guid id)
        {
            lock (_syncRoot)
            {
                return _jobs.FirstOrDefault(job => job.Guid == id);
            }
        }

        /// <summary>
        /// A null job means the Shutdown signal applies to every job. Join blocks until the loop
        /// has suspended the jobs and stopped.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                _pendingSignals.Enqueue(new KeyValuePair<BitsDownloadJob, InputSignal>(null, InputSignal.Shutdown));
                _stateUpdated.Set();
            }

            _downloaderThread.Join();
        }

        private void BackgroundDownloadThread()
        {
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "BITS";
            }

            // The thread waits 1 second between polls while a job is active and 60 seconds
            // otherwise. Any Set cuts the wait short.
            var sleepTime = BitsPollingIntervalMs;
            var shutdown = false;

            var updatableJobs = new List<BitsDownloadJob>();
            var pendingSignals = new List<KeyValuePair<BitsDownloadJob, InputSignal>>();


            while (!shutdown)
            {
                // This one wait covers both the timed poll and waking up early for new signals or
                // jobs.
                _stateUpdated.WaitOne(sleepTime);

                IBackgroundCopyManager bitsManager = null;

                try
                {
                    bool jobUpdated = false;

                    // A new COM manager is made on each pass and released in the finally block. No
                    // COM object is kept between passes.
                    bitsManager = (IBackgroundCopyManager)new BackgroundCopyManager();


                    updatableJobs.Clear();
                    pendingSignals.Clear();

                    // Snapshot under the lock. From here on, signals queued by other threads wait
                    // for the next pass.
                    lock (_syncRoot)
                    {
                        updatableJobs.AddRange(_jobs);
                        while (_pendingSignals.Count > 0)
                        {
                            pendingSignals.Add(_pendingSignals.Dequeue());
                        }
                    }

                    // Signals run before the state poll, so a Pause or Cancel shows in this same
                    // pass.
                    foreach (var item in pendingSignals)
                    {
                        jobUpdated = true;

                        // The loop does not stop at once. The poll, the save and the progress
                        // event still run once more before the thread ends. The flag is set first,
                        // so a job that BITS no longer knows cannot keep the thread from stopping.
                        if (item.Value == InputSignal.Shutdown)
                        {
                            shutdown = true;
                        }

                        // If the job is null then apply the signal to all jobs. Currently the only supported version of this is to shutdown all jobs
                        if (item.Key == null)
                        {
                            Log.Info("All-job BITS signal {0} received", item.Value);
                            foreach (var job in updatableJobs)
                            {
                                ProcessSignal(bitsManager, job, item.Value);
                            }
                        }
                        else
                        {
                            ProcessSignal(bitsManager, item.Key, item.Value);
                        }
                    }

                    sleepTime = 60000;  // Long sleep since there is nothing to be done for a while by default. Will be set back to low value if there are jobs to be checked

                    foreach (var job in updatableJobs)
                    {
                        try
                        {
                            // If any job exists, ProgressUpdated fires on every pass, even when
                            // nothing changed.
                            jobUpdated = true;

                            // take copy of the job for the lambda
                            var j = job;

                            // check job update
                            job.DownloadStatus = bitsManager.WithJob(job.Guid, bitsJob => HandleBitsJob(bitsJob, j));

                            // Fast polling resumes if any job is not in a transient error. If
                            // every job is waiting on a BITS retry, the thread sleeps 60 seconds.
                            if (job.DownloadStatus != DownloadStatus.TransientError)
                            {
                                sleepTime = BitsPollingIntervalMs;
                            }
                        }
                        catch (COMException ex)
                        {
                            // The job no longer exists in BITS, so it is dropped from the list.
                            // The save below then removes it from disk. Other COM errors leave the
                            // job as it is.
                            if (ex.ErrorCode == RequestedJobNotFoundCode)
                            {
                                RemoveJob(job);
                            }
                        }
                    }

                    // HandleBitsJob could update the job info (e.g. totalbytes), but we don't have written to the config file, so if crash the info will be lost. 
                    // So save the config file after we have updated each job's status

                    lock (_syncRoot)
                    {
                        BitsConfig.Save(_disk, _configFilename, _jobs);
                    }

                    if (jobUpdated)
                    {
                        var progressUpdate = ProgressUpdated;
                        if (progressUpdate != null)
                        {
                            progressUpdate(this, EventArgs.Empty);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged. The loop carries on with the next pass.
                    Log.Error("BITS exception: {0}", ex.Message);
                }
                finally
                {
                    if (bitsManager != null)
                    {
                        Marshal.ReleaseComObject(bitsManager);
                    }
                }
            }
        }

        private void RemoveJob(BitsDownloadJob job)
        {
            lock (_syncRoot)
            {
                _jobs.Remove(job);
                job.SignalReceived -= OnJobSignalReceived;

                Log.Debug("BITS {0:D} Removed", job.Guid);
            }
        }

        /// <summary>
        /// Applies one signal to one BITS job. A job that BITS has already acknowledged or
        /// cancelled is not touched, but a Shutdown still marks it Paused.
        /// </summary>
        private void ProcessSignal(IBackgroundCopyManager bitsManager, BitsDownloadJob job, InputSignal signal)
        {
            // For Dispose, the job leaves the list before BITS completes it.
            if (signal == InputSignal.Dispose)
            {
                RemoveJob(job);
            }

            bitsManager.WithJob(job.Guid, bitsJob =>
            {
                try
                {
                    BG_JOB_STATE state;
                    bitsJob.GetState(out state);

                    var isCompletedJob = state == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED || state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED;

                    switch (signal)
                    {
                        case InputSignal.Pause:
                            if (!isCompletedJob)
                            {
                                bitsJob.Suspend();
                                Log.Debug("BITS {0:D} Suspended", job.Guid);
                                job.DownloadStatus = DownloadStatus.Paused;
                            }
                            break;

                        case InputSignal.Resume:
                            if (!isCompletedJob)
                            {
                                bitsJob.Resume();
                                Log.Debug("BITS {0:D} Resumed", job.Guid);
                                job.DownloadStatus = DownloadStatus.Downloading;
                            }
                            break;

                        case InputSignal.Cancel:
                            if (!isCompletedJob)
                            {
                                bitsJob.Cancel();
                                Log.Debug("BITS {0:D} Cancelled", job.Guid);
                                job.DownloadStatus = DownloadStatus.Cancelled;
                            }
                            break;

                        case InputSignal.Dispose:
                            if (!isCompletedJob)
                            {
                                // For a job that is still running, Complete ends it and keeps the
                                // file as it is now.
                                bitsJob.Complete();
                                Log.Debug("BITS {0:D} Disposed", job.Guid);
                            }
                            break;

                        case InputSignal.Shutdown:
                            if (!isCompletedJob)
                            {
                                bitsJob.Suspend();
                                Log.Debug("BITS {0:D} Suspended (shutdown)", job.Guid);
                            }
                            // Always set the state to paused though since if the state was error it's not getting reset
                            job.DownloadStatus = DownloadStatus.Paused;
                            break;

                        default:
                            throw new ArgumentOutOfRangeException("signal");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Exception applying signal {0} to job {1}: {2}", signal, job.Guid, ex);
                }

                return 0;
            });
        }

        /// <summary>
        /// Maps the BITS state to a DownloadStatus and updates the byte counts. Any state not
        /// listed here, and any other error, keeps the job's current status.
        /// </summary>
        private static DownloadStatus HandleBitsJob(IBackgroundCopyJob bitsJob, BitsDownloadJob job)
        {
            try
            {
                BG_JOB_STATE state;
                bitsJob.GetState(out state);

                int code;
                switch (state)
                {
                    case BG_JOB_STATE.BG_JOB_STATE_ERROR:

                        string description = GetBitsJobErrorDesc(bitsJob, out code);

                        Log.Error("BITS download with id {0} is in error state", job.Guid);
                        if (!string.IsNullOrEmpty(description))
                        {
                            Log.Error("BITS download error: {0}", description);
                        }

                        // Completing the job ends it in BITS. The next poll then gets the
                        // not-found code, and the job is removed.
                        bitsJob.Complete();

                        Log.Debug("BITS {0} Completed", job.Guid);

                        return DownloadStatus.Error;

                    case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:

                        description = GetBitsJobErrorDesc(bitsJob, out code);
                        // BITS retries by itself after at least 60 seconds. Example: a full disk
                        // sets a 60 s no-progress timeout, and any other error sets 1800 s.
                        bitsJob.SetMinimumRetryDelay(MinimumRetryDelaySeconds);
                        bitsJob.SetNoProgressTimeout((uint)(code == DiskFullCode ? MinimumRetryDelaySeconds : NoProgressTimeOutSeconds));
                        Log.Warn("BITS download job {0} is in transient error state {1:X}: {2}", job.Guid, code, description);
                        
                        return DownloadStatus.TransientError;

                    case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                        return DownloadStatus.Paused;

                    case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                        _BG_JOB_PROGRESS progress;
                        bitsJob.GetProgress(out progress);

                        // BITS byte counts are unsigned and are cast to long. If the total is not
                        // yet known, the cast turns that value into a negative number.
                        job.DownloadedBytes = (long)progress.BytesTransferred;
                        job.TotalBytes = (long)progress.BytesTotal;

                        return DownloadStatus.Downloading;

                    case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:

                        Log.Info("BITS download with id {0} downloaded", job.Guid);

                        // This will rename the downloaded file from its temp filename to our actual file's name.
                        bitsJob.Complete();

                        Log.Debug("BITS {0} Completed", job.Guid);

                        return DownloadStatus.Downloaded;
                }
            }
            catch (COMException ex)
            {
                if (ex.ErrorCode == RequestedJobNotFoundCode)
                {
                    Log.Error("Job id {0} was not found: {1}", job.Guid, ex);
                    return DownloadStatus.Error;
                }
                
                Log.Error("COMException in HandleBits for job {0}: {1}", job.Guid, ex.Message);
            }
            catch (FileNotFoundException ex)
            {
                Log.Error("FileNotFoundException occured in BITS download with id {0}: {1}", job.Guid, ex);
                return DownloadStatus.Error;
            }
            catch (UnauthorizedAccessException)
            {
                Log.Error("UnauthorizedAccessException: We don't have access to the current job");
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected BITS error: {0}", ex);
            }

            return job.DownloadStatus;
        }

        /// <summary>
        /// Verifies the destination file of a job against the job's expected checksum
        /// </summary>
        /// <param name="disk">The file system to operate on.</param>
        /// <param name="job">BITS download job containing target file information</param>
        /// <returns>True if checksum was verified, else false</returns>
        public bool VerifyChecksum(IFileSystem disk, IBitsDownloadJob job)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            // Returns false without deleting anything when the file is missing. A file with a bad
            // checksum is deleted, so the next download starts from nothing.
            if (!disk.FileExists(job.DestinationPath))
            {
                return false;
            }

            if (!FileOperations.VerifyFileChecksum(disk, job.DestinationPath, job.Base64Checksum))
            {
                FileOperations.SafeDelete(disk, job.DestinationPath);
                Log.Warn("Checksum verification failed for patch file {0} and file has been deleted", job.DestinationPath);
                return false;
            }

            Log.Debug("The checksum for patch {0} was verified successfully", job.DestinationPath);
            return true;
        }

        /// <summary>
        /// Returns an empty string and code 0 when BITS has no error, or when reading the error
        /// fails.
        /// </summary>
        private static string GetBitsJobErrorDesc(IBackgroundCopyJob bitsJob, out int errorCode)
        {
            string description = string.Empty;
            errorCode = 0;

            try
            {
                uint errorCount;
                bitsJob.GetErrorCount(out errorCount);
                if (errorCount > 0)
                {
                    IBackgroundCopyError bitsJobError = null;

                    try
                    {
                        bitsJob.GetError(out bitsJobError);

                        BG_ERROR_CONTEXT context;
                        bitsJobError.GetError(out context, out errorCode);

                        // The description comes in the culture of the calling thread.
                        bitsJobError.GetErrorDescription((uint)Thread.CurrentThread.CurrentCulture.LCID, out description);
                    }
                    finally
                    {
                        if (bitsJobError != null)
                        {
                            Marshal.ReleaseComObject(bitsJobError);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error details could not be found for BITS Job: {0}", ex);
            }

            return description;
        }
    }
}
