/*
 * Removes per-user installs of the legacy product by running the system msiexec uninstaller. It
 * handles the current user first, then, only when running as the system account, each other
 * session whose SID the registry lists as having it. The config file is copied aside before the
 * first uninstall and copied back after the uninstall steps finish. When the registry lists no
 * legacy installs, it only deletes the legacy folder, and only if that folder has no files. All
 * process, registry, session and disk access goes through the passed-in interfaces, so callers
 * choose the implementations.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// Utility methods to help clean up legacy installations of OLP.
    /// </summary>
    public static class LegacyCleanupUtil
    {
        private static readonly ITracer Log = new OnlinePatchTrace("LegacyCleanup", "LegacyCleanup");
        
        /// <summary>
        /// Removes legacy OLP installations in the current user profile and for all other sessions.
        /// </summary>
        public static void RemoveLegacyInstallations(IOlpEnvironment environment, IProcessController processController, IOlpRegistry registry, ISessionInfoProvider sessionProvider, IFileSystem disk)
        {
            if (environment == null) { throw new ArgumentNullException("environment"); }
            if (processController == null) { throw new ArgumentNullException("processController"); }
            if (registry == null) { throw new ArgumentNullException("registry"); }
            if (sessionProvider == null) { throw new ArgumentNullException("sessionProvider"); }
            if (disk == null) { throw new ArgumentNullException("disk"); }

            // The string form of the running identity's SID, matched below against the registry's
            // legacy list and against each session's SID.
            var currentSid = WindowsIdentity.GetCurrent().User.Value;
            var legacy = registry.FindLegacyInstallations();
            // With nothing to uninstall, the config is neither backed up nor restored; only the
            // empty-folder cleanup runs.
            if (legacy.Count == 0)
            {
                CleanupLegacyDirectory(registry, disk);
                return;
            }

            // The backup is taken before any uninstaller runs, and both normal exits below call
            // RestoreConfig to put it back.
            BackupConfig(disk);
            // The current user's uninstall uses a plain Create with no session token, and the
            // method blocks until msiexec exits.
            if (legacy.Contains(currentSid))
            {
                var uninstallInfo = BuildStartInfoForUninstall(currentSid);
                Log.Info(">> {0} {1}", uninstallInfo.FileName, uninstallInfo.Arguments);
                using (var process = processController.Create(uninstallInfo))
                {
                    var sw = Stopwatch.StartNew();
                    process.Start();
                    Log.Info("Uninstall started for current user {0} [PID {1}], waiting for completion", currentSid, process.Id);
                    process.WaitForExit();
                    Log.Info("Uninstall completed after {0} ms with exit code {1}", sw.ElapsedMilliseconds, process.ExitCode);
                }
            }

            // Other users' sessions are reached only when running as LocalSystem; otherwise the
            // config is restored and work stops after the current user.
            if (!WindowsIdentity.GetCurrent().IsSystem)
            {
                Log.Info("Not running as system user so can only uninstall for the current user.");
                RestoreConfig(disk);
                return;
            }
            // Sessions are materialised into a list so the finally block can dispose every one,
            // even if the loop throws part way through.
            var sessions = sessionProvider.GetSessionList(environment.LocalMachineName).Cast<SessionInfo>().ToList();
            try
            {
                Log.Info("Found {0} sessions", sessions.Count);

                foreach (var session in sessions)
                {
                    // A session is skipped when its SID is empty, when it matches the current SID
                    // (already handled), or when it is absent from the legacy list. Both SID
                    // comparisons ignore case.
                    if (string.IsNullOrEmpty(session.Sid))
                    {
                        Log.Info("Skipping unpopulated session for {0}", session.UserName);
                        continue;
                    }
                    if (string.Equals(session.Sid, currentSid, StringComparison.OrdinalIgnoreCase))
                    {
                        // The current user's installation was handled above
                        Log.Info("Skipping current user's session (already handled)"); 
                        continue;
                    }
                    if (!legacy.Contains(session.Sid, StringComparer.OrdinalIgnoreCase))
                    {
                        Log.Debug("{0} ({1}) does not have legacy OLP installed", session.Sid, session.UserName);
                        continue;
                    }
                    Log.Info("{0} ({1}) has legacy OLP installed, removing", session.Sid, session.UserName);
                    // Each uninstall waits for its process to exit, so sessions are processed one
                    // after another.
                    UninstallForSession(session, processController);
                }
            }
            finally
            {
                foreach (var s in sessions) { s.Dispose(); }
                RestoreConfig(disk);
            }
        }

        /// <summary>
        /// Starts msiexec in the given user's session via CreateProcessForUserAsAdmin; a null
        /// process is logged as an error. Exceptions are caught and logged, so one failing user
        /// does not stop the loop over the others.
        /// </summary>
        private static void UninstallForSession(SessionInfo session, IProcessController processController)
        {
            try
            {
                var startInfo = BuildStartInfoForUninstall(session.Sid);
                Log.Info(">> {0} {1}", startInfo.FileName, startInfo.Arguments);
                using (var process = processController.CreateProcessForUserAsAdmin(startInfo, session))
                {
                    if (process != null)
                    {
                        var sw = Stopwatch.StartNew();
                        Log.Info("Uninstall started for {0} ({1}) [PID {2}], waiting for completion", session.Sid, session.UserName, process.Id);
                        process.WaitForExit();
                        Log.Info("Uninstall completed after {0} ms", sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        Log.Error("Uninstall process could not be started for {0} ({1})", session.Sid, session.UserName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception running uninstaller for {0} ({1}): {2}", session.Sid, session.UserName, ex);
            }
        }

        private static ProcessStartInfo BuildStartInfoForUninstall(string sid)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
            // Keeps the SID's last segment with its dash: "S-1-5-21-111-222-333-1001" gives
            // "-1001", so the log file is "LegacyOlpUninstall-1001.log" under Constants.LogsPath.
            var last = sid.Substring(sid.LastIndexOf('-'));
            var logPath = Path.Combine(Constants.LogsPath, "LegacyOlpUninstall" + last + ".log");
            // "B" puts the product code in braces; /x uninstalls it silently with no reboot, and
            // /l*v+ appends a verbose log to the file built above.
            var args = string.Format(CultureInfo.InvariantCulture, "/x {0} /quiet /norestart /l*v+ \"{1}\"", Constants.LegacyProductCode.ToString("B", CultureInfo.InvariantCulture), logPath);
            return new ProcessStartInfo { FileName = path, Arguments = args };
        }

        /// <summary>
        /// Deletes the legacy folder only when it exists and DirectoryGetFiles returns no files;
        /// any exception is swallowed and logged at info level.
        /// </summary>
        private static void CleanupLegacyDirectory(IOlpRegistry registry, IFileSystem disk)
        {
            var olpFolder = Constants.GetLegacyOlpDir(registry);
            if (!disk.DirectoryExists(olpFolder))
            {
                return;
            }
            try
            {
                if (disk.DirectoryGetFiles(olpFolder).Length == 0)
                {
                    disk.DirectoryDelete(olpFolder);
                    Log.Info("Removed empty legacy OLP dir \"{0}\"", olpFolder);
                }
                else
                {
                    Log.Debug("Legacy OLP dir \"{0}\" still in use", olpFolder);
                }
            }
            catch
            {
                Log.Info("Could not remove empty legacy OLP dir \"{0}\"", olpFolder);
            }
        }

        /// <summary>
        /// Replaces any earlier backup with a fresh copy of the config. When no config exists it
        /// returns early, which leaves any older backup in place for RestoreConfig to copy back.
        /// </summary>
        private static void BackupConfig(IFileSystem disk)
        {
            if (!disk.FileExists(Constants.ConfigurationFilePath)) { return; }
            if (disk.FileExists(Constants.BackupConfigurationFilePath))
            {
                disk.FileDelete(Constants.BackupConfigurationFilePath);
            }
            disk.FileCopy(Constants.ConfigurationFilePath, Constants.BackupConfigurationFilePath);
        }

        /// <summary>
        /// Overwrites the config with the backup and leaves the backup file in place. Errors are
        /// logged rather than thrown, so this step never raises an exception out of the caller's
        /// finally block.
        /// </summary>
        private static void RestoreConfig(IFileSystem disk)
        {
            if (!disk.FileExists(Constants.BackupConfigurationFilePath)) { return; }
            try
            {
                if (disk.FileExists(Constants.ConfigurationFilePath))
                {
                    disk.FileDelete(Constants.ConfigurationFilePath);
                }
                disk.FileCopy(Constants.BackupConfigurationFilePath, Constants.ConfigurationFilePath);
            }
            catch (Exception ex)
            {
                Log.Error("Could not restore config after legacy uninstall: {0}", ex);
            }
        }
    }
}
