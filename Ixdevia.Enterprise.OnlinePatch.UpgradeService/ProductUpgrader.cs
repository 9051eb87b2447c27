/*
 * Installs a downloaded upgrade package as a separate process and follows it until it finishes.
 * PrepareUpgrade finds the package in the pending-upgrade folder, runs a generic .exe as an
 * extractor into the temp extraction folder, picks the highest-ranked installer, builds
 * msiexec-style arguments with a fixed log path and an optional serial, and stores an unstarted
 * process in _setupProcess. Upgrade starts that process, WaitForCompletion waits for it and then
 * polls until no msiexec outside a services parent remains, and Abort kills its child processes
 * until it exits. PrepareUpgrade must have returned true before any of the other three runs, since
 * all of them use _setupProcess.
 */
namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    #region Using Directives

    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;

    using OnlinePatch.Abstraction;
    using OnlinePatch.Application;
    using OnlinePatch.Log;

    #endregion

    /// <summary>
    /// Installs server or client terminal patches. This class will be running on the client PC.
    /// This class has the business logic to extract the downloaded installer packages,
    /// install the product and abort an installation if it hangs.
    /// </summary>
    public class ProductUpgrader
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.ProductUpgrader", "UpgradeWorker");

        /// <summary>
        /// Appended by ReplaceOrAddLogPath only when the arguments carry no /l option of their own;
        /// the log path is always Constants.InstallerLogPath.
        /// </summary>
        private const string DefaultMsiLogOption = "/l*v";
        /// <summary>
        /// Fallback arguments when none are supplied, used unless the product is POS with no
        /// serial.
        /// </summary>
        private const string MsiExecDefaultArguments = "/forcerestart /qn";
        /// <summary>
        /// Fallback for a POS product with no serial: reinstalls all features in place and, unlike
        /// the default, suppresses the restart.
        /// </summary>
        private const string MsiExecMinorPosUpgradeArguments = "REINSTALL=ALL REINSTALLMODE=vomus /norestart /qn";

        private readonly IProcessController _processController;
        private readonly IFileSystem _disk;
        private readonly IClock _clock;
        /// <summary>
        /// Built by PrepareUpgrade and null until it gets that far; Upgrade, WaitForCompletion and
        /// Abort dereference it without checking.
        /// </summary>
        private IProcess _setupProcess;

        public ProductUpgrader(IFileSystem disk, IClock clock, IProcessController processController)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }

            if (processController == null)
            {
                throw new ArgumentNullException("processController");
            }

            this._disk = disk;
            this._processController = processController;
            this._clock = clock;
        }

        /// <summary>
        /// Returns false when the package is missing, no usable installer is found or anything
        /// throws, including a failed extraction; true means the process object exists but has not
        /// been started.
        /// </summary>
        public bool PrepareUpgrade(SupportedProduct productToUpgrade, string upgradePackageFileName, string arguments, string serial)
        {
            using (var scope = Log.DebugScoped("Running ProductUpgrader.PrepareUpgrade({0}, \"{1}\", \"{2}\", {3})",
                productToUpgrade,
                upgradePackageFileName,
                arguments,
                serial))
            {
                try
                {
                    var upgradeFilePath = Path.Combine(Constants.PendingUpgradePath, upgradePackageFileName);

                    if (!this._disk.FileExists(upgradeFilePath))
                    {
                        Log.Error("Upgrade package \"{0}\" was not found in \"{1}\"", upgradePackageFileName, Constants.PendingUpgradePath);
                        return false;
                    }

                    var installerType = GetInstallerType(upgradeFilePath);
                    // A generic .exe is treated as a self-extracting archive: it is unpacked into
                    // the temp folder and replaced by the best installer found there, which is
                    // then classified again.
                    if (installerType == InstallerType.SelfExtractor)
                    {
                        if (!this._disk.DirectoryExists(Constants.TempExtractPath))
                        {
                            this._disk.DirectoryCreate(Constants.TempExtractPath);
                        }

                        this.Extract(upgradePackageFileName);
                        upgradeFilePath = this.GetBestInstaller(Constants.TempExtractPath);
                        installerType = GetInstallerType(upgradeFilePath);
                    }

                    // Rejects a missing installer and each type that BuildStartInfo cannot handle;
                    // an extracted plain .exe still classifies as SelfExtractor and is refused, so
                    // extraction goes only one level deep.
                    if (string.IsNullOrEmpty(upgradeFilePath) || installerType == InstallerType.Unknown ||
                        installerType == InstallerType.SelfExtractor)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine();
                        foreach (var file in this._disk.DirectoryGetFiles(Constants.TempExtractPath))
                        {
                            sb.Append("    ");
                            sb.AppendLine(file);
                        }

                        Log.Error("No appropriate installer found in temp extraction directory {0}. Files found: {1}", Constants.TempExtractPath, sb.ToString());
                        scope.Result = "false: No installer found";
                        return false;
                    }

                    var fullArgs = BuildMsiArguments(productToUpgrade, arguments, serial);
                    var startInfo = BuildStartInfo(upgradeFilePath, fullArgs);
                    // Create only wraps the start information; the installer runs when Upgrade
                    // calls Start.
                    this._setupProcess = this._processController.Create(startInfo);

                    return true;
                }
                catch (Exception e)
                {
                    Log.Error("Exception while starting upgrade process: {0}", e);
                    scope.Result = "false: Exception thrown";
                    return false;
                }
            }
        }

        public bool Upgrade()
        {
            using (var scope = Log.DebugScoped("Running ProductUpgrader.Upgrade"))
            {
                // Only a rooted FileName is checked on disk: for MSI and MSP the FileName is the
                // bare msiexec.exe, so the check covers setup, update and batch installers and
                // catches a file removed after PrepareUpgrade.
                if (Path.IsPathRooted(this._setupProcess.StartInfo.FileName)
                    && !this._disk.FileExists(this._setupProcess.StartInfo.FileName))
                {
                    Log.Error("Tried to upgrade using \"{0}\", but it could not be found", this._setupProcess.StartInfo.FileName);
                    return false;
                }

                try
                {
                    Log.Info("Running: {0}", this._setupProcess.StartInfo.FileName);
                    Log.Info("With arguments: {0}", this._setupProcess.StartInfo.Arguments);

                    this._setupProcess.Start();
                    scope.Result = "true: Installer started (pid: " + this._setupProcess.Id + ")";
                    return true;
                }
                catch (Exception e)
                {
                    Log.Error("Exception while starting upgrade process: {0}", e);
                    scope.Result = "false: Exception thrown";
                    return false;
                }
            }
        }

        /// <summary>
        /// timeoutMs is a single budget: the deadline is read from the clock first, the setup
        /// process is waited on, and the remaining time is spent polling every 5 s for other
        /// msiexec activity. The result depends only on whether polling stopped before the
        /// deadline. Example: with 3600000 ms and the setup exiting at minute 10, true is returned
        /// as soon as a poll finds no install in progress before minute 60.
        /// </summary>
        public bool WaitForCompletion(int timeoutMs)
        {
            Log.Debug("Waiting for upgrade to complete");
            var endTime = this._clock.UtcNow.AddMilliseconds(timeoutMs);

            if (!this._setupProcess.HasExited)
            {
                // Wait for process to exit (or timeout)
                this._setupProcess.WaitForExit(timeoutMs);
            }

            if (this._setupProcess.HasExited)
            {
                Log.Debug("Installer exited - waiting for children");
            }

            // Poll for completion of process tree
            while (this._clock.UtcNow < endTime && IsInstallInProgress())
            {
                // Sleeping through IClock keeps the polling pace on the same clock as the
                // deadline.
                this._clock.Sleep(5000);
            }

            var complete = this._clock.UtcNow < endTime;
            if (complete)
            {
                Log.Debug("Installer and children are complete");
            }
            else
            {
                // Integer division logs whole minutes, so a 90000 ms timeout is reported as 1.
                Log.Warn("Timeout waiting for installer or children after {0} minutes", timeoutMs / 60000);
            }

            return complete;
        }

        /// <summary>
        /// Returns only once the setup process has exited. Each pass lists its current children,
        /// kills them and then waits before looking again.
        /// </summary>
        public void Abort()
        {
            Log.Warn("Aborting install");

            // Loop incase collection of processes changes.
            // This could alter the identity of each triggered abort
            while (!this._setupProcess.HasExited)
            {
                // Children are listed again on every pass, so processes started after the previous
                // pass are also found.
                var childProcesses = this._processController.GetChildren(this._setupProcess).ToArray();

                if (childProcesses.Length > 0)
                {
                    Log.Debug("Found children of the setup process:");
                    foreach (var childProcess in childProcesses)
                    {
                        Log.Debug("    {0} ({1})", childProcess.ProcessName, childProcess.Id);
                    }
                }

                // We don't want to kill the setup process itself, it may roll itself back
                // However, we do attempt to kill the actual installer process, as this will intentionally
                // leave the setup in a broken state, and prevent it from completing.
                foreach (var process in childProcesses)
                {
                    // After the first successful kill, the setup process gets up to 30 s to exit;
                    // the children left in this pass are picked up from the next pass's fresh
                    // list.
                    if (KillProcess(process))
                    {
                        Log.Info("Killed process {0} ({1}), waiting 30s to let potential rollback run", process.ProcessName, process.Id);
                        this._setupProcess.WaitForExit(30000);
                        break;
                    }
                }

                // A second's wait before looking for children again, so the loop does not spin.
                this._setupProcess.WaitForExit(1000);
            }

            Log.Debug("Aborted install");
        }

        /// <summary>
        /// Gets the type of installer based on the upgrade package file name
        /// </summary>
        /// <param name="path">Patch package file name</param>
        /// <returns>The installer type</returns>
        private static InstallerType GetInstallerType(string path)
        {
            var fileName = Path.GetFileName(path);
            if (string.IsNullOrEmpty(fileName))
            {
                return InstallerType.Unknown;
            }

            var extension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension))
            {
                return InstallerType.Unknown;
            }

            // These file names are more specific - do these checks first
            if (fileName.Equals("setup.exe", StringComparison.InvariantCultureIgnoreCase))
            {
                return InstallerType.SetupExe;
            }

            if (fileName.Equals("update.exe", StringComparison.InvariantCultureIgnoreCase))
            {
                return InstallerType.UpdateExe;
            }

            if (fileName.Equals("install.bat", StringComparison.InvariantCultureIgnoreCase))
            {
                return InstallerType.InstallBat;
            }

            // These checks are lower specificity - leave them last
            if (".msp".Equals(extension, StringComparison.InvariantCultureIgnoreCase))
            {
                return InstallerType.Msp;
            }

            if (".msi".Equals(extension, StringComparison.InvariantCultureIgnoreCase))
            {
                return InstallerType.Msi;
            }

            if (".exe".Equals(extension, StringComparison.InvariantCultureIgnoreCase))
            {
                return InstallerType.SelfExtractor;
            }

            Log.Debug("Unable to determine installer type of file {0}", path);
            return InstallerType.Unknown;
        }

        /// <summary>
        /// Keeps the file with the highest InstallerType value among those DirectoryGetFiles lists;
        /// the strict comparison keeps the first of equal rank. Example: app.msi, fix.msp and
        /// setup.exe give setup.exe; a missing folder, or one holding only Unknown files, gives
        /// null.
        /// </summary>
        private string GetBestInstaller(string directoryPath)
        {
            if (!this._disk.DirectoryExists(directoryPath))
            {
                return null;
            }

            var bestInstallerType = InstallerType.Unknown;
            string bestInstallerPath = null;
            foreach (var path in this._disk.DirectoryGetFiles(directoryPath))
            {
                var installerType = GetInstallerType(path);
                if (installerType > bestInstallerType)
                {
                    bestInstallerType = installerType;
                    bestInstallerPath = path;
                }
            }

            return bestInstallerPath;
        }

        /// <summary>
        /// Extracts the downloaded patch into the local patch-temp folder
        /// </summary>
        /// <param name="upgradePackageFileName">The patch package file</param>
        private void Extract(string upgradePackageFileName)
        {
            var inputFile = Path.Combine(Constants.PendingUpgradePath, upgradePackageFileName);
            var extractProcess = this._processController.Create(new ProcessStartInfo
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                FileName = inputFile,
                Arguments = "-y -ao -o\"" + Constants.TempExtractPath + "\""
            });

            Log.Debug("Extracting archive using {0} {1}", extractProcess.StartInfo.FileName, extractProcess.StartInfo.Arguments);

            // Captured by both handlers so that each output line carries the extractor's name and
            // id, which are filled in after Start.
            string processName = null;
            int processId = 0;
            extractProcess.OutputDataReceived += (sender, args) =>
            {
                // The handlers run on a background thread, where an unhandled exception would end
                // the whole process, so failures are only logged.
                try
                {
                    // Null and blank lines are skipped; a null line also arrives when the stream
                    // closes.
                    if (args.Data != null && args.Data.Trim() != string.Empty)
                    {
                        Log.Debug("{0} ({1}): {2}", processName, processId, args.Data);
                    }
                }
                catch (Exception e)
                {
                     Log.Error("Exception on process event handler thread! " + e);
                }
            };

            extractProcess.ErrorDataReceived += (sender, args) =>
            {
                try
                {
                    if (args.Data != null && args.Data.Trim() != string.Empty)
                    {
                        Log.Error("{0} ({1}): {2}", processName, processId, args.Data);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Exception on process event handler thread! " + e);
                }
            };

            try
            {
                extractProcess.Start();
                processName = extractProcess.ProcessName;
                processId = extractProcess.Id;
                // Both streams are read asynchronously after Start, so the extractor cannot block
                // on a full output pipe while WaitForExit waits.
                extractProcess.BeginOutputReadLine();
                extractProcess.BeginErrorReadLine();
                extractProcess.WaitForExit();
            }
            catch (InvalidOperationException)
            {
                // Only a start failure is logged before being rethrown; other exceptions pass
                // unlogged to PrepareUpgrade's catch.
                Log.Error("Error starting {0}", inputFile);
                throw;
            }

            Log.Debug("Completed with exit code '{0}' (0x{0:X})", extractProcess.ExitCode);

            if (extractProcess.ExitCode != 0)
            {
                throw new InvalidOperationException("Could not extract, error code " + extractProcess.ExitCode);
            }

            Log.Info("Package file has been extracted");
        }

        /// <summary>
        /// Supplied arguments are used when ExtractMsiArguments yields something; otherwise a
        /// default set is picked by product and serial. The log option is then forced to
        /// InstallerLogPath, which FileManager.GetInstallerErrorLogDetails reads. For POS, a serial
        /// adds P_SERIALNUMBER with its double quotes removed, so it cannot end the quoted value
        /// early. Example: POS, no arguments, serial AB"C gives the default set, then /l*v with the
        /// quoted log path, then P_SERIALNUMBER="ABC".
        /// </summary>
        private static string BuildMsiArguments(SupportedProduct productToUpgrade, string arguments, string serial)
        {
            string fullArgs = null;
            if (!string.IsNullOrEmpty(arguments))
            {
                fullArgs = ExtractMsiArguments(arguments);
            }

            if (string.IsNullOrEmpty(fullArgs))
            {
                fullArgs = productToUpgrade == SupportedProduct.POS && string.IsNullOrEmpty(serial)
                               ? MsiExecMinorPosUpgradeArguments
                               : MsiExecDefaultArguments;
            }

            var logPath = Constants.InstallerLogPath;
            fullArgs = ReplaceOrAddLogPath(fullArgs, logPath);

            if (productToUpgrade == SupportedProduct.POS && !string.IsNullOrEmpty(serial))
            {
                fullArgs += " P_SERIALNUMBER=\"" + serial.Replace("\"", string.Empty) + "\"";
            }

            return fullArgs;
        }

        /// <summary>
        /// Maps the installer type to a command line. install.bat runs directly and ignores
        /// msiArgs. MSI and MSP run through msiexec.exe with /i or /p and the package path placed
        /// first. setup.exe and update.exe get /S /V followed by the quoted msi arguments. Unknown
        /// and SelfExtractor give null, but PrepareUpgrade has already rejected those types.
        /// </summary>
        private static ProcessStartInfo BuildStartInfo(string path, string msiArgs)
        {
            var setupInfo = new ProcessStartInfo
            {
                CreateNoWindow = true
            };

            var installerType = GetInstallerType(path);
            switch (installerType)
            {
                case InstallerType.InstallBat:
                    // Batch file installer is run directly
                    setupInfo.FileName = path;
                    setupInfo.UseShellExecute = false;
                    break;
                
                case InstallerType.Msi:
                case InstallerType.Msp:
                    // Fully argumented MSI: a full package is installed (/i), a patch applied (/p)
                    setupInfo.FileName = "msiexec.exe";
                    setupInfo.Arguments = ReplaceOrAddInstallerPath(msiArgs, path, installerType == InstallerType.Msi ? "/i" : "/p");
                    break;

                case InstallerType.UpdateExe:
                case InstallerType.SetupExe:
                    setupInfo.FileName = path;
                    setupInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "/S /V\"{0}\"", ArgumentSplitter.Quote(msiArgs));
                    break;

                default:
                    return null;
            }

            // Install using admin credentials
            setupInfo.Verb = "runas";
            Log.Info("{0} found at {1}, using install command: {2} {3}", installerType, path, setupInfo.FileName, setupInfo.Arguments);

            return setupInfo;
        }

        /// <summary>
        /// Finds the first token that begins with /v" or /V", drops the two-character switch and
        /// unquotes the rest, so setup-style arguments such as /S /V"..." yield only their inner
        /// msi part. Without such a token, the whole string is used as msiexec arguments.
        /// </summary>
        private static string ExtractMsiArguments(string arguments)
        {
            var splitArgs = ArgumentSplitter.Split(arguments).ToArray();
            foreach (var arg in splitArgs)
            {
                if (arg.StartsWith("/v\"") || arg.StartsWith("/V\""))
                {
                    var quotedMsiArgs = arg.Substring(2);
                    var msiArgs = ArgumentSplitter.Unquote(quotedMsiArgs);
                    Log.Info("Extracted msi arguments < {0} > from full arguments < {1} >", msiArgs, arguments);
                    return msiArgs;
                }
            }

            Log.Info("Extract Msi Arguments: < {0} > does not contain a /V option, treating as direct msiexec arguments", arguments);
            return arguments;
        }

        /// <summary>
        /// Takes one snapshot of all processes with their parents and reports an install in
        /// progress when any process named msiexec has a parent that is absent from the snapshot or
        /// not named services. An msiexec under services is ignored, so the Windows Installer
        /// service process does not keep the wait going.
        /// </summary>
        private bool IsInstallInProgress()
        {
            var processes = this._processController.GetProcessesWithParents();

            var processIdMap = processes.ToDictionary(x => x.Id);

            foreach (var process in processes)
            {
                if (process.Name.Equals("msiexec", StringComparison.InvariantCultureIgnoreCase))
                {
                    // detected installer
                    ProcessParentInfo parentProcess;
                    if (!processIdMap.TryGetValue(process.ParentId, out parentProcess))
                    {
                        // could not find parent process
                        Log.Debug("msiexec ({0}) with unknown parent ({1}) is still running", process.Id, process.ParentId);
                        return true;
                    }

                    if (!"services".Equals(parentProcess.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // found a non-services installer parent
                        Log.Debug("msiexec ({0}) with parent {1} ({2}) is still running", process.Id, parentProcess.Name, parentProcess.Id);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the option and the quoted installer path first, then copies the supplied tokens,
        /// dropping an identical option together with the token after it. Example: option /i with
        /// /i old.msi /qn gives /i, the quoted path, then /qn. The match is exact and
        /// case-sensitive, and a trailing option with nothing after it is copied as is.
        /// </summary>
        private static string ReplaceOrAddInstallerPath(string arguments, string installerPath, string option)
        {
            var existingArgs = ArgumentSplitter.Split(arguments).ToArray();
            var newArgs = new StringBuilder();
            newArgs.Append(option + " \"");
            newArgs.Append(installerPath);
            newArgs.Append('"');
            for (int argIndex = 0; argIndex < existingArgs.Length; argIndex++)
            {
                if (existingArgs[argIndex] == option && argIndex != existingArgs.Length - 1)
                {
                    Log.Info("Skipping supplied {0} option", option);
                    argIndex++;  // skip this argument and it's successor
                }
                else
                {
                    newArgs.Append(' ');
                    newArgs.Append(existingArgs[argIndex]);
                }
            }

            return newArgs.ToString();
        }

        /// <summary>
        /// Copies every token; after each token starting with /l that has a successor, the quoted
        /// log path is written in place of that successor. If no such token occurs, /l*v and the
        /// quoted path are appended. Example: /qn /l*v old.log and plain /qn both end as /qn /l*v
        /// followed by the quoted log path. The test is case-sensitive, so /L*v is copied unchanged
        /// and the default is added as well.
        /// </summary>
        private static string ReplaceOrAddLogPath(string arguments, string logPath)
        {
            Log.Debug("Adding log file to arguments:");
            var existingArgs = ArgumentSplitter.Split(arguments).ToArray();

            var newArgs = new StringBuilder();
            var arbitraryLogSpecified = false;
            for (var argIndex = 0; argIndex < existingArgs.Length; argIndex++)
            {
                if (argIndex > 0)
                {
                    newArgs.Append(' ');
                }

                newArgs.Append(existingArgs[argIndex]);

                Log.Debug("  Added existing option: {0}", existingArgs[argIndex]);
                if (existingArgs[argIndex].StartsWith("/l") && argIndex != existingArgs.Length - 1)
                {
                    // this option is the "arbitrary log file name"
                    Log.Debug("  Existing option was a /l option - skipping the next argument to override the log path");

                    newArgs.Append(" \"");
                    newArgs.Append(logPath);
                    newArgs.Append('"');
                    arbitraryLogSpecified = true;
                    argIndex++; // skip NEXT argument (it is used to override file name, we replaced it via ReplaceOrAddLogPath)
                }
            }

            if (!arbitraryLogSpecified)
            {
                Log.Debug("  Arguments did not already include a /l option, adding the default one.");

                // Add log parameter
                newArgs.Append(' ');
                newArgs.Append(DefaultMsiLogOption);
                newArgs.Append(" \"");
                newArgs.Append(logPath);
                newArgs.Append('"');
            }

            return newArgs.ToString();
        }

        /// <summary>
        /// Returns true only when Kill succeeded and the process then exited, waiting with no
        /// timeout; a Win32Exception or InvalidOperationException from either call gives false.
        /// </summary>
        private static bool KillProcess(IProcess process)
        {
            try
            {
                process.Kill();
                process.WaitForExit();
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false; // Already exited, or started and exited before we could kill it
            }
        }

        /// <summary>
        /// The numeric values are a preference rank: GetBestInstaller keeps the highest, so
        /// SetupExe beats UpdateExe, then InstallBat, Msp and Msi. Reordering them changes which
        /// extracted installer runs, and Unknown must stay lowest because it is the starting value.
        /// </summary>
        private enum InstallerType
        {
            Unknown = 0,
            SelfExtractor = 1,
            Msi = 2,
            Msp = 3,
            InstallBat = 4,
            UpdateExe = 5,
            SetupExe = 6
        }
    }
}
