/*
 * Checks downloaded files against a SHA-256 checksum and deletes files without throwing. Both
 * methods catch and log failures, so a missing file, an I/O error or a bad hash gives false or a
 * silent skip instead of an exception. Only a null file-system argument throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    public static class FileOperations
    {
        private static readonly Log.ITracer Log = Logger.BuildTracer("SC-BITS-FileOperations", "BitsFileOps");
        
        /// <summary>
        /// Returns true only when the Base64 SHA-256 of the file's contents matches
        /// expectedChecksum exactly; the comparison is ordinal and case-sensitive, and a null
        /// expected value never matches.
        /// </summary>
        public static bool VerifyFileChecksum(IFileSystem disk, string path, string expectedChecksum)
        {
            if (disk == null)
                throw new ArgumentNullException("disk");

            try
            {
                Log.Debug("VerifyFileChecksum: {0}", path);

                if (!disk.FileExists(path))
                {
                    Log.Error("VerifyFileChecksum: Could not find file {0}", path);
                    return false;
                }

                string calculatedChecksum;
                using (var fileStream = disk.FileOpenRead(path))
                {
                    calculatedChecksum = GetHash(fileStream);
                }

                Log.Debug("Expected checksum: {0}", expectedChecksum);
                Log.Debug("  Actual checksum: {0}", calculatedChecksum);
                if (expectedChecksum != calculatedChecksum)
                    Log.Warn("Checksum verification failed for file {0}.", path);

                // The warning above is only for the log; this comparison alone decides the result.
                return expectedChecksum == calculatedChecksum;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in VerifyFileChecksum: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// A missing file is a no-op, and delete failures such as a locked file are logged and
        /// ignored.
        /// </summary>
        public static void SafeDelete(IFileSystem disk, string path)
        {
            if (disk == null)
                throw new ArgumentNullException("disk");

            try
            {
                if (disk.FileExists(path))
                {
                    disk.FileDelete(path);
                    Log.Info("Deleted file at {0}", path);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in SafeDelete: {0}", ex);
            }
        }

        /// <summary>
        /// Hashes the stream from its current position to the end, giving 32 bytes that encode as
        /// 44 Base64 characters.
        /// </summary>
        private static string GetHash(Stream stream)
        {
            using (SHA256 sha256 = new SHA256Managed())
            {
                byte[] hashBytes = sha256.ComputeHash(stream);
                return Convert.ToBase64String(hashBytes);
            }
        }
    }
}
