// <summary>
// Used to manage local temp folder
// </summary>

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    using System;
    using System.IO;
    using System.Threading;

    using OnlinePatch.Abstraction;
    using OnlinePatch.Log;

    /// <summary>
    /// Static helpers that do all disk work through the IFileSystem they are given: creating the
    /// service's working folders, clearing the temp extraction folder, moving a package into the
    /// archive folder and pulling error text out of the installer and database logs. Every public
    /// method throws ArgumentNullException for a null disk before touching anything.
    /// </summary>
    public static class FileManager
    {
        /// <summary>
        /// Markers that GetInstallerErrorLogDetails searches for in the installer log; each hit
        /// adds an excerpt of the surrounding text, so changing either string changes which
        /// failures are reported.
        /// </summary>
        private const string ReturnValueLogText = "Return value 3";
        private const string InstallationFailedLogText = "Installation failed";

        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.FileManager", "FileMgr");

        public static void CreateRequiredDirectories(IFileSystem disk)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            EnsureDirectoryExists(disk, Constants.ArchivedInstallerPath, "Archive Installer");
            EnsureDirectoryExists(disk, Constants.PendingUpgradePath, "Pending Upgrade");
            EnsureDirectoryExists(disk, Constants.LogsPath, "Logs");
        }

        /// <summary>
        /// Folders that already exist are left alone, so repeated calls are harmless; only a newly
        /// created folder is logged.
        /// </summary>
        private static void EnsureDirectoryExists(IFileSystem disk, string path, string description)
        {
            if (disk.DirectoryExists(path))
            {
                return;
            }

            disk.DirectoryCreate(path);
            Log.Info("{0} directory created at {1}", description, path);
        }

        /// <summary>
        /// Deletes the extracted patch files from the temp folder
        /// </summary>
        /// <returns>If success returns true</returns>
        public static bool DeleteTempExtractedFolder(IFileSystem disk)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            try
            {
                // A missing folder counts as success, so this can run before anything was ever
                // extracted.
                if (!disk.DirectoryExists(Constants.TempExtractPath))
                {
                    Log.Debug("Temporary Extracted Files folder did not exist.");
                    return true; // nothing to do anyway!
                }

                // Every file at any depth is reset to Normal first, so that attributes such as
                // read-only do not make the recursive delete fail.
                var files = disk.DirectoryGetFiles(Constants.TempExtractPath, "*.*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    disk.FileSetAttributes(file, FileAttributes.Normal);
                }

                disk.DirectoryDelete(Constants.TempExtractPath, true);
                Log.Debug("Temporary Extracted Files folder deleted successfully.");
                return true;
            }
            catch (Exception e)
            {
                // Any failure from the listing, the attribute reset or the delete is logged by
                // message only and reported as false.
                Log.Error("Error while deleting the extracted files: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Archives the installer to local path
        /// </summary>
        /// <param name="filename">The local file name of the patch file</param>
        /// <returns>If success returns true</returns>
        public static bool ArchiveInstaller(IFileSystem disk, string filename)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            Log.Info("Archiving installer \"{0}\"", filename);

            var upgradeFilePath = Path.Combine(Constants.PendingUpgradePath, filename);
            // A missing package returns false without logging and leaves the archive folder
            // untouched.
            if (!disk.FileExists(upgradeFilePath))
            {
                return false;
            }

            var archiveFilePath = Path.Combine(Constants.ArchivedInstallerPath, filename);
            // An older archive with the same name is deleted first, because a move onto an
            // existing file fails; exceptions from this delete or the move are not caught here and
            // reach the caller.
            if (disk.FileExists(archiveFilePath))
            {
                Log.Debug("Deleting existing destination file \"{0}\"", archiveFilePath);
                disk.FileDelete(archiveFilePath);
            }

            Log.Debug("Moving \"{0}\" to \"{1}\"", upgradeFilePath, archiveFilePath);
            disk.FileMove(upgradeFilePath, archiveFilePath);
            return true;
        }

        /// <summary>
        /// Gets the installer error from local installer log file
        /// </summary>
        /// <returns>Error if exists, otherwise empty string</returns>
        public static string GetInstallerErrorLogDetails(IFileSystem disk)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            try
            {
                var patchInstallFile = Constants.InstallerLogPath;
                // A missing log gives a fixed message rather than an empty string, so callers can
                // tell "no log" from "log without failures".
                if (!disk.FileExists(patchInstallFile))
                {
                    return "Log file not found";
                }

                // The read is retried because the log may still be held open; if every attempt
                // fails, the empty text matches neither marker and an empty string is returned.
                var logString = TryReadAllText(disk, patchInstallFile);
                var info = string.Empty;

                if (logString.Contains(ReturnValueLogText))
                {
                    info = CreateLogStatus(logString, ReturnValueLogText);
                }

                if (logString.Contains(InstallationFailedLogText))
                {
                    info += CreateLogStatus(logString, InstallationFailedLogText);
                }

                return info;
            }
            catch (Exception e)
            {
                Log.Error("Unexpected error reading installer log: {0}", e.Message);
                return "Exception occured while getting the installer error details";
            }
        }

        private static string TryReadAllText(IFileSystem disk, string path)
        {
            // Up to ten reads, sleeping 3 s after each IOException including the last, so an
            // unreadable file costs about 30 s; other exception types are not caught here and end
            // in the caller's catch block.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    return disk.FileReadAllText(path);
                }
                catch (IOException)
                {
                    Log.Warn("Attempt {0}/{1} to read {2} failed", i, 10, path);
                    Thread.Sleep(3000);
                }
            }

            Log.Warn("Could not read from \"{0}\"", path);
            return string.Empty;
        }

        /// <summary>
        /// Gets the database error from local installer log file
        /// </summary>
        /// <returns>Error if exists, otherwise empty string</returns>
        public static string GetDatabaseErrorLogDetails(IFileSystem disk)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            try
            {
                var dbUpgradeFile = Path.Combine(Constants.LogsPath, Constants.DbUpgraderLogFilename);
                // An existing database log is returned whole, without the marker search or retries
                // used for the installer log; a missing one gives an empty string.
                return disk.FileExists(dbUpgradeFile) ? disk.FileReadAllText(dbUpgradeFile) : string.Empty;
            }
            catch (Exception e)
            {
                Log.Error("Unexpected exception reading db log: {0}", e.Message);
                return "Exception occured while getting the database error details";
            }
        }

        /// <summary>
        /// Formats the error description
        /// </summary>
        /// <param name="logString">Installer log details</param>
        /// <param name="valueToFind"> the value to find</param>
        /// <returns>formated error description</returns>
        private static string CreateLogStatus(string logString, string valueToFind)
        {
            // For every occurrence, takes up to 3000 characters before the match start and 3000
            // from it onward, clipped to the text. Example: in a 10000-character log with the
            // marker at 5000, the last branch gives start 2000, length 6000; with the marker at
            // 1000, the second branch gives start 0, length 4000.
            int index;
            var info = string.Empty;
            while ((index = logString.IndexOf(valueToFind, StringComparison.Ordinal)) >= 0)
            {
                int start;
                int length;

                // The four branches are the clip cases (both sides short, only the front short,
                // only the end short, neither short); in each, start plus length stays within the
                // text.
                if (index < 3000 && logString.Length - index < 3000)
                {
                    start = 0;
                    length = logString.Length;
                }
                else if (index < 3000 && logString.Length - index >= 3000)
                {
                    start = 0;
                    length = index + 3000;
                }
                else if (index >= 3000 && logString.Length - index < 3000)
                {
                    start = index - 3000;
                    length = 3000 + (logString.Length - index);
                }
                else
                {
                    start = index - 3000;
                    length = 6000;
                }

                // The separator precedes every excerpt, so even a single hit starts with line
                // breaks.
                info += "\r\n\r\n===============================\r\n\r\n" + logString.Substring(start, length);

                // Cutting the text just past the match moves the search to the next occurrence and
                // ends the loop; later indices are relative to this shorter text, so a later
                // window never reaches back before the previous marker's end, though it may repeat
                // part of the previous window.
                logString = logString.Substring(index + valueToFind.Length);
            }

            return info;
        }
    }
}
