/*
 * Appends an installer error and a database error to one fixed log file under the logs path. The
 * two are separated by a line of equals signs with a blank line on each side. The file is opened,
 * written, flushed and closed inside a lock on every call.
 */
using System;
using System.IO;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class ErrorReportLog : IErrorReportLog
    {
        private readonly IFileSystem _disk;
        /// <summary>
        /// Only serializes writers that share this instance. Two separate ErrorReportLog objects
        /// would not wait for each other.
        /// </summary>
        private readonly object _logFileLock = new object();

        public ErrorReportLog(IFileSystem disk)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            _disk = disk;
        }

        public void Write(string installerError, string databaseError)
        {
            // The file name is fixed, so every report accumulates in the same file in append mode.
            string errorFilePath = Path.Combine(Constants.LogsPath, Constants.ErrorToIxdeviaServerFilename);
            lock (_logFileLock)
            using (Stream stream = _disk.FileOpenAppend(errorFilePath))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.WriteLine(installerError);
                writer.WriteLine();
                writer.WriteLine("================================");
                writer.WriteLine();
                writer.WriteLine(databaseError);
                writer.Flush();
            }
        }
    }
}
