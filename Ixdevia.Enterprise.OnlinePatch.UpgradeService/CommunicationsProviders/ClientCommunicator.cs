/*
 * Tracks one update per product through check, download, verification and pending-install stages.
 * Progress is recorded in the product's Available and Downloaded slots of the shared configuration
 * and in files under the pending-upgrade folder. GetPatch asks the update server and fills
 * Available. DownloadInstallerPackage reads that file name, fetches the package to a temporary
 * file and renames it into place. FinishDownloading checks the checksum and promotes Available to
 * Downloaded, and HasPendingUpgrade then decides from Downloaded whether an install is still due.
 * Notifications and status reports are handed straight to the notifier client and the upgrade
 * client.
 */
namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders
{
    using System;
    using System.IO;
    using Application;
    using BITS;
    using Config;
    using Log;

    public class ClientCommunicator : ICommunicationsProvider
    {
        /// <summary>
        /// Static, so every instance writes to the same trace source.
        /// </summary>
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.ClientCommunicator", "ClientCommunicator");
        private readonly INotifierClientManager _notifierClientManager;
        private readonly IUpgradeClient _upgradeClient;
        private readonly OlpConfig _configSettings;
        private readonly Abstraction.IFileSystem _disk;
        /// <summary>
        /// Picks the mode passed to the notifier: Server when true, Client otherwise.
        /// </summary>
        private readonly bool _isDbServer;
        private readonly Abstraction.IClock _clock;

        /// <summary>
        /// Every reference dependency is checked for null and throws ArgumentNullException naming
        /// it; the bool needs no check.
        /// </summary>
        public ClientCommunicator(bool isDbServer, INotifierClientManager notifierClientManager, IUpgradeClient upgradeClient, OlpConfig configSettings, Abstraction.IFileSystem disk, Abstraction.IClock clock)
        {
            if (notifierClientManager == null)
            {
                throw new ArgumentNullException("notifierClientManager");
            }

            if (upgradeClient == null)
            {
                throw new ArgumentNullException("upgradeClient");
            }

            if (configSettings == null)
            {
                throw new ArgumentNullException("configSettings");
            }

            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            
            _isDbServer = isDbServer;
            _notifierClientManager = notifierClientManager;
            _upgradeClient = upgradeClient;
            _configSettings = configSettings;
            _disk = disk;
            _clock = clock;
        }
        /// <summary>
        /// Returns true only when a new patch has been written into the Available slot.
        /// serialNumber and userInitiated are not read here.
        /// </summary>
        public bool GetPatch(SupportedProduct product, Version currentVersion, string serialNumber, bool userInitiated, ref bool upgradeChecked)
        {
            using (var trace = Log.DebugScoped("Check {0}", product))
            {
                try
                {
                    NewPatchDetails patchDetails;
                    // On this early return upgradeChecked keeps whatever value the caller passed
                    // in, because it is only set after the server answers.
                    if (!_upgradeClient.TryCheckForUpdatesFromServerTerminal(product, currentVersion, out patchDetails))
                    {
                        trace.Result = "false: Server returned false";
                        return false;
                    }

                    upgradeChecked = true;

                    // upgradeChecked is already true here, so a blank name still counts as a
                    // completed check.
                    if (string.IsNullOrEmpty(patchDetails.PackageFileName))
                    {
                        trace.Result = "false: Package filename was blank";
                        return false;
                    }

                    Log.Info("A new patch with version {0} is available for product {1} from the Ixdevia server", patchDetails.AvailableVersion, product);

                    // The package name becomes the last '/'-separated segment of FileLocation,
                    // e.g. "a/b/pkg.exe" gives "pkg.exe"; with no '/' the whole string is kept.
                    // DownloadInstallerPackage later joins this name onto the pending-upgrade
                    // path.
                    var uriParts = patchDetails.FileLocation.Split('/');
                    patchDetails.PackageFileName = uriParts[uriParts.Length - 1];

                    var downloadedVersion = _configSettings[product].Downloaded.ProductVersion;
                    var lastDiscardedVersion = _configSettings[product].LastDiscardedVersion;

                    // A version equal to the downloaded or last discarded one is not new, so the
                    // Available slot is left untouched.
                    if (patchDetails.AvailableVersion == downloadedVersion || patchDetails.AvailableVersion == lastDiscardedVersion)
                    {
                        Log.Info("Patch details were not updated to configuration file because the patch is either already downloaded or discarded");
                        trace.Result = "false: Patch already downloaded/discarded";
                        return false;
                    }

                    // A server version older than the downloaded one causes the local downloaded
                    // package and its details to be dropped before Available is overwritten.
                    if (patchDetails.AvailableVersion < downloadedVersion)
                    {
                        // The available version is older than the downloaded one, so discard the downloaded one.
                        RemoveDownloadedVersion(product);                        
                    }

                    // Update Available version in the configuration.
                    _configSettings[product].Available.CopyFromNewPatchDetails(patchDetails);

                    // A sunset time is set only for a mandatory patch whose SunsetDays is present;
                    // otherwise any SunsetDateTime copied from the patch details stands.
                    if (patchDetails.PatchStatus == PatchStatusCode.Mandatory)
                    {
                        // Always override sunset date if server has computed and told us to use one
                        if (patchDetails.SunsetDays != null)
                        {
                            // Translate the sunset date from the server patch update into a sunset date in the client's local time
                            // by using the client's local/current date at the time of the first check for patch updates
                            var localNow = _clock.LocalNow;
                            var localNowDate = localNow.Date;
                            // Example: if the local clock reads day 10 at 15:30 and SunsetDays is
                            // 3, this gives day 13 at midnight, and the default install time
                            // offset is then added to that midnight.
                            var sunsetLocalDate = localNowDate.AddDays(patchDetails.SunsetDays.Value);

                            // Use a timespan as a base when calculating the full date time
                            var mandatoryInstallTimeOffset = Constants.DefaultMandatoryPatchInstallTime;
                     
                            // Calculate the final sunset date time based on the date using the client's local time + the timespan offset
                            _configSettings[product].Available.SunsetDateTime = sunsetLocalDate + mandatoryInstallTimeOffset;
                        }
                    }

                    Log.Info("Available Patch details were successfully added to the Configuration file");
                    trace.Result = "true: Got patch: " + patchDetails.PackageFileName;
                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, and the method returns false below;
                    // upgradeChecked may already have been set to true.
                    Log.Error("Error getting updates from server: {0}", ex);
                    trace.Result = "false: Exception thrown";
                }

                return false;
            }
        }
        /// <summary>
        /// Deletes the package file only when a name is recorded and the file exists. The
        /// Downloaded details are cleared either way.
        /// </summary>
        private void RemoveDownloadedVersion(SupportedProduct product)
        {
            // Remove downloaded version
            var file = _configSettings[product].Downloaded.PackageFileName;
            if (!string.IsNullOrEmpty(file))
            {
                // Uses the same folder DownloadInstallerPackage writes to, so this removes the
                // file that download produced.
                var filePath = Path.Combine(Constants.PendingUpgradePath, file);
                if (_disk.FileExists(filePath))
                {
                    _disk.FileDelete(filePath);
                    Log.Debug("Removed downloaded installer {0}", filePath);
                }
            }
            _configSettings.ClearProductVersionDetails(product, UpgradePackageVersionType.DownloadedVersion);
        }
        // Tell notifier to show notification that an upgrade is beginning.
        public void SendUpgradeInitiatedNotification(SupportedProduct productToUpgrade, DateTime kickoffUtcTime)
        {
            // Only POS upgrades raise the upgrade-started notification. Every other product
            // returns without notifying.
            if (SupportedProduct.POS != productToUpgrade)
            {
                return;
            }

            // Used only for POS, after the check above.
            Mode mode = _isDbServer ? Mode.Server : Mode.Client;
            _notifierClientManager.ShowUpgradeInitiated(mode, productToUpgrade, kickoffUtcTime);
        }

        // Downloads the patch specified in the Available patch details in the configuration file
        public bool DownloadInstallerPackage(SupportedProduct product, bool userInitiated)
        {
            // Read before the trace scope opens so the file name appears in the trace message.
            var availablePatchDetails = _configSettings[product].Available;

            using (var trace = Log.DebugScoped("Initiating download for patch file: {0}", availablePatchDetails.PackageFileName))
            {
                try
                {
                    if (string.IsNullOrEmpty(availablePatchDetails.PackageFileName))
                    {
                        Log.Error("Tried to download package, but available patch details not set");
                        trace.Result = "false: Filename missing";
                        return false;
                    }

                    // Depends on GetPatch having filled Available; a blank name was rejected
                    // above.
                    string destinationFilename = Path.Combine(Constants.PendingUpgradePath, availablePatchDetails.PackageFileName);
                    // The download lands in "<name>.tmp", e.g. "pkg.exe.tmp", so a partial file
                    // never carries the final name.
                    string tempFilename = destinationFilename + ".tmp";

                    var fileDownloadedSuccessfully = _upgradeClient.GetInstallerPackageFile(availablePatchDetails.PackageFileName, tempFilename);

                    // On failure only the temporary file is removed; a previous package under the
                    // final name stays in place.
                    if (!fileDownloadedSuccessfully)
                    {
                        if (_disk.FileExists(tempFilename))
                        {
                            Log.Debug("Removing temp file {0}", tempFilename);
                            _disk.FileDelete(tempFilename);
                        }

                        trace.Result = "false: Download failed";
                        return false;
                    }

                    // An older file with the final name is deleted first so the temporary file can
                    // take its name.
                    if (_disk.FileExists(destinationFilename))
                    {
                        _disk.FileDelete(destinationFilename);
                        Log.Debug("Existing patch file {0} deleted after download of new file.", destinationFilename);
                    }

                    // The rename happens only if the temporary file is actually present.
                    if (_disk.FileExists(tempFilename))
                    {
                        _disk.FileMove(tempFilename, destinationFilename);
                        Log.Debug("Download completed for: {0}", availablePatchDetails.PackageFileName);
                    }

                    trace.Result = "true: Download complete";
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the delete or move, ends in false.
                    Log.Error("Error downloading installer package: {0}", ex);
                    trace.Result = "false: Exception thrown";
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns true whether or not the checksum matched. Callers learn the outcome from the
        /// configuration: on a match Available is cloned into Downloaded and then cleared. Cloning
        /// must come first, or the details would be lost.
        /// </summary>
        public bool FinishDownloading(SupportedProduct product)
        {
            var availablePatchDetails = _configSettings[product].Available;

            var file = Path.Combine(Constants.PendingUpgradePath, availablePatchDetails.PackageFileName);

            // Compares the file under the pending-upgrade path with the checksum recorded when the
            // patch was found.
            bool isValid = FileOperations.VerifyFileChecksum(_disk, file, availablePatchDetails.FileChecksum);
            if (isValid)
            {
                // Move available version to downloaded version
                _configSettings.CloneProductVersionDetails(product, UpgradePackageVersionType.AvailableVersion, UpgradePackageVersionType.DownloadedVersion);

                // Clear Available version details
                _configSettings.ClearProductVersionDetails(product, UpgradePackageVersionType.AvailableVersion);
            }
            else
            {
                // Delete the corrupt file
                _disk.FileDelete(Path.Combine(Constants.PendingUpgradePath, availablePatchDetails.PackageFileName));
                // Once Available is cleared, a later GetPatch can offer the same version again,
                // since it only compares against the downloaded and discarded versions.
                _configSettings.ClearProductVersionDetails(product, UpgradePackageVersionType.AvailableVersion);
                Log.Info("Patch file {0} deleted because of checksum mismatch.", availablePatchDetails.PackageFileName);
            }
            return true;
        }
        // Checks whether there is an upgrade pending after it already has been downloaded
        public bool HasPendingUpgrade(SupportedProduct productToUpgrade, Version installedVersion)
        {
            // A downloaded patch counts as pending only when a name is recorded, the file exists
            // and its version is newer than the installed one. Each failed check returns false.
            var filename = _configSettings[productToUpgrade].Downloaded.PackageFileName;
            var downloadedVersion = _configSettings[productToUpgrade].Downloaded.ProductVersion;

            if (string.IsNullOrEmpty(filename))
            {
                // No pending downloaded patch file, so no updates pending
                return false;
            }

            string filepath = Path.Combine(Constants.PendingUpgradePath, filename);

            // A configuration entry without its file is cleared, so later calls return false at
            // the name check.
            if (!_disk.FileExists(filepath))
            {
                Log.Info("Removing downloaded configuration details as the physical file {0} for {1} is not present.", filename, productToUpgrade);

                _configSettings.ClearProductVersionDetails(productToUpgrade, UpgradePackageVersionType.DownloadedVersion);
                return false;
            }

            // Equal versions also take this branch. For example, downloaded 2.1 with installed 2.1
            // deletes the file and details, while installed 2.0 leaves the patch pending.
            if (downloadedVersion <= installedVersion)
            {
                Log.Info("Removing downloaded configuration details and patch file {0} for {1} as the installed version ({2}) is greater than the downloaded version ({3})",
                         filename, productToUpgrade, installedVersion, downloadedVersion);

                _disk.FileDelete(filepath);
                _configSettings.ClearProductVersionDetails(productToUpgrade, UpgradePackageVersionType.DownloadedVersion);
                return false;
            }

            Log.Info("Both physical patch file and downloaded patch details are available for {0}.", productToUpgrade);

            return true;
        }
        /// <summary>
        /// The trace message passes both error strings through Truncate(48), but
        /// TryReportUpgradeStatus receives the full strings.
        /// </summary>
        public bool ReportUpgradeStatus(UpgraderApplicationStatus applicationStatus, string installerError, string databaseError, int patchDetailsId, string terminalName)
        {
            using (var trace = Log.DebugScoped("Call ReportUpgradeStatus({0}, {1}, {2}, {3}, {4})", applicationStatus, installerError.Truncate(48), databaseError.Truncate(48), patchDetailsId, terminalName))
            {
                var result = _upgradeClient.TryReportUpgradeStatus(applicationStatus, installerError, databaseError, patchDetailsId, terminalName);
                // The client's boolean result is recorded in the trace and returned unchanged.
                trace.Result = result;
                return result;
            }
        }
    }
}
