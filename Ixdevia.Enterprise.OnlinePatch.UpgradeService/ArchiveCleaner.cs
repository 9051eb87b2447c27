/*
 * Keeps an XML installation log of applied patches and removes installers that are no longer
 * needed. Each call reads the whole log through the injected file system, changes it and writes it
 * back, so the log file is the only state shared between calls. Recording an install appends an
 * entry stamped with the clock's UTC time, then purges that product's history. The purge keeps
 * entries back to and including the product's second-newest Full patch and deletes archived
 * installers for anything older. A separate call deletes a withdrawn package from the pending
 * upgrade folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchTypeCodeContract;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class ArchiveCleaner
    {
        private readonly IFileSystem _disk;
        private readonly IClock _clock;
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.ArchiveCleaner", "ArchiveCleaner");
        /// <summary>
        /// Built once and shared by all instances; both reading and writing the log go through it.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(InstallationLogs));

        public ArchiveCleaner(IFileSystem disk, IClock clock)
        {
            if (disk == null) throw new ArgumentNullException("disk");
            if (clock == null) throw new ArgumentNullException("clock");

            _disk = disk;
            _clock = clock;
        }

        /// <summary>
        /// The entry is appended before the purge re-reads the log, so it is the newest entry for
        /// this product and is always kept along with its filename. A null or empty filename throws
        /// before the log is touched.
        /// </summary>
        public void RecordInstallAndPurgeOldInstallers(string patchType, string filename, int patchDetailsId, SupportedProduct product)
        {
            if (string.IsNullOrEmpty(filename)) throw new ArgumentNullException("filename");

            AddPatchToInstallationLog(patchType, filename, patchDetailsId, product);
            RemoveOlderInstallers(product);
        }

        public void RemoveWithdrawnInstaller(IOlpConfigPackage package)
        {
            // Only the pending upgrade folder is searched; the archived copy and the log are not
            // changed, and a file that is already gone is not an error.
            var withdrawnFilePath = Path.Combine(Constants.PendingUpgradePath, package.PackageFileName);
            if (!_disk.FileExists(withdrawnFilePath))
                return;
            _disk.FileDelete(withdrawnFilePath);
            Log.Info("Withdrawn installed {0} has been deleted", withdrawnFilePath);
        }

        private void AddPatchToInstallationLog(string patchType, string filename, int patchDetailsId, SupportedProduct product)
        {
            if (string.IsNullOrEmpty(filename))
            {
                Log.Warn("Patch details are invalid and could not be addded to installation log file.");
                return;
            }

            // A missing or empty log file yields a fresh InstallationLogs, so the first recorded
            // install creates the file.
            var installationLogs = DeserializeFromXml(Constants.InstallationLogPath);

            installationLogs.Patches.Add(new InstallationLogsPatch
            {
                PatchId = patchDetailsId,
                PatchTypeString = patchType,
                PatchFileName = filename,
                Product = product,
                InstallationUtcDateTime = _clock.UtcNow
            });

            SerializeToXml(installationLogs, Constants.InstallationLogPath);

            Log.Info("Patch {0} has been addded to installation log file.", patchDetailsId);
        }

        /// <summary>
        /// Walks this product's entries from newest (end of list) to oldest; other products'
        /// entries are skipped and kept. Example, oldest first: [Full A, Diff B, Full C, Diff D,
        /// Full E] keeps E, D and C, then drops B and A and deletes their archived installers.
        /// </summary>
        private void RemoveOlderInstallers(SupportedProduct product)
        {
            var installationLogs = DeserializeFromXml(Constants.InstallationLogPath);

            var numberOfFulls = 0;
            // This is the set of filenames we should never remove, regardless of ancient installation history.
            var installationLogFilenamesToRemainValid = new HashSet<string>();
            // We must do a count-down 'for' loop, to avoid index mess up in case of removal.
            for (var i = installationLogs.Patches.Count - 1; i >= 0; i--)
            {
                var patch = installationLogs.Patches[i];
                if (patch.Product != product)
                    continue;

                // The Full check follows the add, so the second Full itself is kept and only
                // entries older than it are purged.
                if (numberOfFulls < 2)
                {
                    installationLogFilenamesToRemainValid.Add(patch.PatchFileName);
                    if (patch.PatchType == PatchTypeCodeContract.Full)
                        numberOfFulls++;
                    continue;
                }

                var oldInstaller = Path.Combine(Constants.ArchivedInstallerPath, patch.PatchFileName);
                if (_disk.FileExists(oldInstaller))
                {
                    // Skips the delete when a kept entry shares the filename, because that newer
                    // entry's installer is the same file on disk.
                    if (!installationLogFilenamesToRemainValid.Contains(patch.PatchFileName))
                    {
                        _disk.FileDelete(oldInstaller);
                        Log.Info("Old installer {0} has been deleted.", oldInstaller);
                    }
                    else
                    {
                        Log.Info("Not removing old installer {0}, as a newer installation log entry uses the same filename", oldInstaller);
                    }
                }
                // The entry leaves the log whether or not its installer file existed or was kept.
                installationLogs.Patches.RemoveAt(i);
            }

            SerializeToXml(installationLogs, Constants.InstallationLogPath);
        }

        private void SerializeToXml(InstallationLogs installationLogs, string xmlFilePath)
        {
            // The XML is built in memory and handed to the file system as one byte array, so the
            // log is replaced in a single write call.
            using (var memoryStream = new MemoryStream())
            using (TextWriter writer = new StreamWriter(memoryStream))
            {
                Serializer.Serialize(writer, installationLogs);
                memoryStream.Position = 0;
                _disk.FileWriteAllBytes(xmlFilePath, memoryStream.ToArray());
            }
        }

        private InstallationLogs DeserializeFromXml(string xmlFilePath)
        {
            if (!_disk.FileExists(xmlFilePath))
                return new InstallationLogs();

            using (var stream = _disk.FileOpenRead(xmlFilePath))
            {
                // A zero-length file is treated like a missing one and is not passed to the
                // serializer.
                if (stream.Length == 0)
                    return new InstallationLogs();

                using (TextReader reader = new StreamReader(stream))
                {
                    return (InstallationLogs)Serializer.Deserialize(reader);
                }
            }
        }
    }
}
