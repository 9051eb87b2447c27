/*
 * Prepares and launches a separate copy of this service that performs the upgrade. The copy is
 * made from the running assembly's directory into the worker directory, with the service
 * executable and its config renamed to UpgradeWorker.exe and UpgradeWorker.exe.config. The log
 * config is rewritten so the worker logs to its own file. InvokeWorker starts that copy with the
 * product and mode as arguments and waits through two signals: worker started, then upgrade
 * started. SetupWorker must succeed before InvokeWorker, since the executable path is fixed inside
 * the worker directory. Failures are logged and reported as false.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class UpgradeWorkerSetup : IUpgradeWorkerSetup
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.UpgradeWorkerSetup", "UWorkerSetup");

        private readonly IFileSystem _disk;
        private readonly IProcessController _processController;
        private readonly string _assemblyFileName;
        private readonly string _olpDirectory;
        private readonly string _workerDirectory;

        public UpgradeWorkerSetup(IFileSystem disk, IProcessController processController)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            if (processController == null)
            {
                throw new ArgumentNullException("processController");
            }

            _disk = disk;
            _processController = processController;

            // Source paths come from the running assembly's location, so the copy mirrors whatever
            // folder this service was started from.
            Assembly assembly = Assembly.GetExecutingAssembly();
            _assemblyFileName = Path.GetFileName(assembly.Location);
            _olpDirectory = Path.GetDirectoryName(assembly.Location);
            _workerDirectory = Constants.UpgradeWorkerPath;
        }

        public bool SetupWorker()
        {
            // The previous worker directory is removed before copying so no files from an earlier
            // run remain. If removal still fails after CleanupWorker's retries, setup stops.
            if (!CleanupWorker())
            {
                return false;
            }

            Log.Info("Setting up copy of service to act as upgrade worker");
            var olpFiles = _disk.DirectoryGetFiles(_olpDirectory, "*.*", SearchOption.AllDirectories);
            foreach (var olpFilePath in olpFiles)
            {
                // The worker directory may lie beneath the service directory. Its files are
                // skipped so the copy never copies into itself.
                if (olpFilePath.StartsWith(_workerDirectory))
                {
                    continue;
                }
                if (!olpFilePath.StartsWith(_olpDirectory))
                {
                    Log.Error("Unexpected file \"{0}\" did not begin with expected prefix \"{1}\"", olpFilePath, _olpDirectory);
                    return false;
                }
                // Adding one drops the separator. For example, with the source directory C:\OLP,
                // the file C:\OLP\sub\a.dll becomes sub\a.dll and is written to the worker
                // directory's sub\a.dll. This assumes the directory path has no trailing
                // separator.
                var olpPathRelative = olpFilePath.Substring(_olpDirectory.Length + 1);

                var workerFilePath = Path.Combine(_workerDirectory, olpPathRelative);
                // These name checks use case-sensitive string equality against the running
                // assembly's own file name.
                if (olpPathRelative == _assemblyFileName)
                {
                    workerFilePath = Path.Combine(_workerDirectory, Constants.UpgradeWorkerExeName);
                }
                if (olpPathRelative == _assemblyFileName + ".config")
                {
                    workerFilePath = Path.Combine(_workerDirectory, Constants.UpgradeWorkerExeName + ".config");
                }

                // The target folder is ensured for every file, so nested subfolders are created as
                // the files reach them.
                if (!EnsureDirectory(Path.GetDirectoryName(workerFilePath)))
                {
                    return false;
                }

                // Only a top-level file with exactly this lowercase relative name is rewritten.
                // The replacements are literal and case-sensitive, and read or write errors here
                // are not caught.
                if (olpPathRelative == "upgradeservicelog.config")
                {
                    // The worker wants to log to a separate file, UpgradeWorker.log
                    var logConfigContents = _disk.FileReadAllText(olpFilePath);
                    // Redirects the log file name and removes the event-log appender reference, so
                    // the worker writes only to its own log file.
                    logConfigContents = logConfigContents.Replace(Constants.UpgradeServiceLogFilename, Constants.UpgradeWorkerLogFilename).
                        Replace(@"<appender-ref ref=""EventLogAppender"" />", "");
                    _disk.FileWriteAllText(workerFilePath, logConfigContents);
                }
                else
                {
                    try
                    {
                        _disk.FileCopy(olpFilePath, workerFilePath, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Could not copy upgrade worker file \"{0}\" to \"{1}\": {2}", olpFilePath, workerFilePath, ex.Message);
                        return false;
                    }
                }
            }

            return true;
        }

        private bool EnsureDirectory(string directory)
        {
            try
            {
                if (!_disk.DirectoryExists(directory))
                {
                    _disk.DirectoryCreate(directory);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Could not create upgrade worker directory \"{0}\": {1}", directory, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Arguments use the enum names, for example "-upgrade POS Server", and the worker
        /// runs without a window from its own directory.
        /// </summary>
        public bool InvokeWorker(SupportedProduct productToUpgrade, Mode serviceMode)
        {
            var workerPath = Path.Combine(_workerDirectory, Constants.UpgradeWorkerExeName);
            var arguments = string.Format(CultureInfo.InvariantCulture,
                "-upgrade {0} {1}", productToUpgrade, serviceMode);

            var startInfo = new ProcessStartInfo(workerPath, arguments)
            {
                WorkingDirectory = _workerDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // The exit handler sets this event, which lets both waits end early when the worker
            // process dies.
            var cancelEvent = new ManualResetEvent(false);
            using (var process = _processController.Create(startInfo))
            {
                // Enabled before Start, so the exit handler is in place for the whole startup
                // window.
                process.EnableRaisingEvents = true;
                EventHandler<EventArgs> exitHandler = (sender, args) =>
                {
                    // Any exit during the waits is logged as an error with its code, including an
                    // exit code of zero.
                    Log.Error("Upgrade worker exited with error code {0}", process.ExitCode);
                    cancelEvent.Set();
                };
                process.Exited += exitHandler;

                try
                {
                    process.Start();
                }
                catch (Exception ex)
                {
                    Log.Error("Could not start upgrade worker: {0}", ex.Message);
                    return false;
                }

                const int waitForStartMilliseconds = 1000 * 60 * 1; // 1 minutes for worker to start
                // Waits up to 60000 ms. When the wait fails, the worker is killed only if it is
                // still running, and false is returned either way.
                if (!UpgradeWorkerSynchronization.WaitForWorkerToStart(waitForStartMilliseconds, cancelEvent))
                {
                    if (!process.HasExited)
                    {
                        Log.Error("Upgrade worker did not start up within 1 minute!");
                        process.Kill();
                    }

                    return false;
                }


                // The second window is 900000 ms, fifteen minutes, for the worker to report that
                // the upgrade has begun.
                const int waitForUpgradeStartMilliseconds = 1000 * 60 * 15; // 15 minutes for upgrade to start: SCI-49433
                if (!UpgradeWorkerSynchronization.WaitForWorkerToStartUpgrade(waitForUpgradeStartMilliseconds, cancelEvent))
                {
                    if (!process.HasExited)
                    {
                        Log.Error("Upgrade worker did not start the upgrade within 15 minutes!");
                        process.Kill();
                    }

                    return false;
                }

                // Detached once the upgrade has begun, so the worker's later exit is not logged as
                // an error. Nothing here stops the worker after this point.
                process.Exited -= exitHandler;


                return true;
            }
        }

        /// <summary>
        /// Makes up to 20 attempts with a one-second sleep before each retry, which comes to about
        /// 19 seconds of waiting at most. It returns true as soon as the directory is absent or
        /// deleted, and false after the last failed attempt.
        /// </summary>
        public bool CleanupWorker()
        {
            const int AttemptCount = 20;
            for (int i = 0; i < AttemptCount; ++i)
            {
                if (i > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }

                try
                {
                    if (!_disk.DirectoryExists(_workerDirectory))
                    {
                        return true; // Already deleted
                    }

                    _disk.DirectoryDelete(_workerDirectory, true);
                    Log.Info("Removed old upgrade worker directory \"{0}\"", _workerDirectory);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error("Could not remove old upgrade worker directory \"{0}\": {1}", _workerDirectory, ex.Message);
                }
            }

            return false;
        }
    }
}
