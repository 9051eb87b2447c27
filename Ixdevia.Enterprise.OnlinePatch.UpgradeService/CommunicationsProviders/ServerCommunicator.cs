/*
 * Connects the upgrade service to the remote update server and the local patch settings. It pulls
 * enterprise settings into the shared config, then checks the server for a newer patch per product
 * and records it as the available version. It starts the download, and when the download finishes
 * it moves the details to the downloaded version. The config objects, the disk and the clock are
 * shared with every method, so most state changes end by stamping
 * ConfigurationFileUpdatedDateTime. Server calls all go through TryPerformApiCall, which reports
 * success as a bool, so server failures come back as false or an early return rather than as
 * exceptions.
 */
using System;
using System.IO;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12;
using AvailablePatchDetailsContract = ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.AvailablePatchDetailsContract;
using UpgradeStatusContract = ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusContract;
using PatchUpgradeConfigurationContract = ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchUpgradeConfigurationContract;
using PatchDownloadBehaviourCodeContract = ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchDownloadBehaviourCodeContract;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders
{
    /// <summary>
    /// Implements ICommunicationsProvider for a server machine; notifications it raises are sent
    /// with Mode.Server.
    /// </summary>
    public class ServerCommunicator : ICommunicationsProvider
    {
        private static readonly OnlinePatchTrace Log
            = new OnlinePatchTrace ("UpgradeService.ServerCommunicator", nameof(ServerCommunicator));

        /// <summary>
        /// Holds database-machine state: whether it is upgraded and reachable, its endpoint, and
        /// the patch-withdrawn check used before downloads.
        /// </summary>
        private readonly UpgraderCore _upgraderCore;
        private readonly IOlpSystemSettings _olpSystemSettings;
        /// <summary>
        /// Shared, mutable settings object; methods here write schedule times and per-product
        /// Available and Downloaded details into it directly.
        /// </summary>
        private readonly OlpConfig _configSettings;
        private readonly INotifierClientManager _notifierClientManager;
        private readonly IPeerClientManager _peerClientManager;
        private readonly IDownloadManager _downloader;
        /// <summary>
        /// Wrapper for server calls; each call passes the operation name, a lambda on the client, a
        /// fallback value and an out result, and gets back whether the call succeeded.
        /// </summary>
        private readonly IOlsClientProvider _api;
        private readonly IFileSystem _disk;
        private readonly IClock _clock;

        /// <summary>
        /// Every dependency except peerClientManager is checked for null, so a missing dependency
        /// fails here rather than on first use.
        /// </summary>
        public ServerCommunicator(UpgraderCore upgraderCore, IOlpSystemSettings olpSystemSettings, OlpConfig configSettings,
            INotifierClientManager notifierClientManager, IPeerClientManager peerClientManager, IDownloadManager downloader,
            IOlsClientProvider api, IFileSystem disk, IClock clock)
        {
            if (upgraderCore == null)
            {
                throw new ArgumentNullException(nameof(upgraderCore));
            }
            if (olpSystemSettings == null)
            {
                throw new ArgumentNullException("OlpSystemSettings");
            }
            if (configSettings == null)
            {
                throw new ArgumentNullException(nameof(configSettings));
            }
            if (notifierClientManager == null)
            {
                throw new ArgumentNullException(nameof(notifierClientManager));
            }
            if (downloader == null)
            {
                throw new ArgumentNullException(nameof(downloader));
            }
            if (api == null)
            {
                throw new ArgumentNullException(nameof(api));
            }
            if (disk == null)
            {
                throw new ArgumentNullException(nameof(disk));
            }
            if (clock == null)
            {
                throw new ArgumentNullException(nameof(clock));
            }

            _upgraderCore = upgraderCore;
            _olpSystemSettings = olpSystemSettings;
            _configSettings = configSettings;
            _notifierClientManager = notifierClientManager;
            _peerClientManager = peerClientManager;
            _downloader = downloader;
            _api = api;
            _disk = disk;
            _clock = clock;
        }

        /// <summary>
        /// Copies the enterprise-wide upgrade policy from the server into _configSettings, unless
        /// the server says site settings take priority.
        /// </summary>
        public void RefreshEnterpriseConfiguration()
        {
            PatchUpgradeConfigurationContract.PatchUpgradeConfigurationContract configContract;
            using (Log.DebugScoped(nameof(RefreshEnterpriseConfiguration)))
            {
                // With the serial number equal to this fixed value the method throws instead of
                // calling the server, so callers must be ready for InvalidOperationException.
                if (_olpSystemSettings.SerialNumber == "000000000000")
                    throw new InvalidOperationException("Could not fetch configuration from Northbeam server, because of" +
                        " invalid serial number. This may be because the serial number is for demonstration purposes" +
                        " or because the serial number cannot be read from the database.");

                // On failure or a null contract the method returns without touching any setting,
                // including the refresh timestamp, so the next GetPatch call will try again.
                var success = _api.TryPerformApiCall(nameof(IOnlineUpgradeService.GetEnterpriseConfigurations),
                    client => client.GetEnterpriseConfigurations(),
                    null,
                    out configContract);
                if (!success || configContract == null)
                    return; // config contract did not exist on server or there was an error, but have been logged

                // Stored before the branch so the override flag is recorded even when the rest of
                // the policy is skipped.
                _configSettings.SiteOverwriteSettings = configContract.IsOverrideSiteConfiguration;
                if (!configContract.IsOverrideSiteConfiguration)
                {
                    // Maps the download behaviour code onto three flags, for example
                    // AutomaticallyInstall gives AutoDownload true, AutoInstall true,
                    // NeverCheckUpgrade false; an unknown code leaves all three as they were.
                    switch (configContract.PatchDownloadBehaviourCode)
                    {
                        case PatchDownloadBehaviourCodeContract.PatchDownloadBehaviourCodeContract.NeverCheck:
                            _configSettings.AutoDownload = false;
                            _configSettings.AutoInstall = false;
                            _configSettings.NeverCheckUpgrade = true;
                            break;
                        case PatchDownloadBehaviourCodeContract.PatchDownloadBehaviourCodeContract.ChooseToInstall:
                            _configSettings.AutoDownload = true;
                            _configSettings.AutoInstall = false;
                            _configSettings.NeverCheckUpgrade = false;
                            break;
                        case PatchDownloadBehaviourCodeContract.PatchDownloadBehaviourCodeContract.AutomaticallyInstall:
                            _configSettings.AutoDownload = true;
                            _configSettings.AutoInstall = true;
                            _configSettings.NeverCheckUpgrade = false;
                            break;
                    }

                    _configSettings.TerminalRollout = configContract.IsAutoUpgradeTerminals;
                    // Only the text before the first '.' is parsed, so a value printed as
                    // "08:30:00.5" is read as "08:30:00"; DateTime.Parse throws FormatException on
                    // text it cannot read.
                    _configSettings.UpdateCheckTime = DateTime.Parse(configContract.CheckForUpdateTime.ToString().Split('.')[0]);
                    _configSettings.DownloadStartTime = DateTime.Parse(configContract.StartDownloadTime.ToString().Split('.')[0]);
                    _configSettings.InstallStartTime = DateTime.Parse(configContract.StartInstallTime.ToString().Split('.')[0]);
                    // The Next* times are parsed from the full text, without the split used for
                    // the three lines above.
                    _configSettings.NextDownloadStartTime = DateTime.Parse(configContract.StartDownloadTime.ToString());
                    _configSettings.NextInstallStartTime = DateTime.Parse(configContract.StartInstallTime.ToString());
                }

                // The timestamp is set even when the site overrides enterprise settings, which
                // keeps GetPatch from refreshing again within 30 seconds.
                _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
            }
        }

        /// <summary>
        /// Returns true when a patch is available, either newly recorded here or already known;
        /// upgradeChecked is set true only after the server answers, and never set false.
        /// </summary>
        public bool GetPatch(SupportedProduct product, Version currentVersion, string serialNumber,
            bool userInitiated, ref bool upgradeChecked)
        {
            using (var trace = Log.DebugScoped($"{nameof(GetPatch)}({product}, {currentVersion}, {serialNumber}" +
                (userInitiated ? ", true" : "") + ")"))
            {
                var proceed = true;
                var wasAvailableVersion = false;
                var extraResultInfo = "";
                // Automatic checks run at most once a day after UpdateCheckTime; a user request
                // skips this gate.
                if (!userInitiated) // Determine whether to dispense with checking the server for an update today
                {
                    var existingAvailVersion = _configSettings[product].Available.ProductVersion;
                    // A missing timestamp becomes DateTime.MinValue, which is never later than
                    // UpdateCheckTime, so an automatic check goes ahead once the check time has
                    // passed.
                    var updateCheckTime = _configSettings.LastUpdateCheckTimestamp ?? DateTime.MinValue;
                    if (existingAvailVersion.IsValid())
                    {
                        Log.Debug("Found existing available version: {0}", existingAvailVersion);
                        wasAvailableVersion = true;
                    }
                    // Example: check time 09:00, now 10:00 and last check 09:15 means it is
                    // already done, so skip; a last check at 08:00 lets the call continue. At
                    // 08:00 now, the check time is not reached and the call skips.
                    if (_configSettings.UpdateCheckTime < _clock.LocalNow) // date time check
                    {
                        if (updateCheckTime > _configSettings.UpdateCheckTime)
                        {
                            extraResultInfo = ": checked at " + updateCheckTime.ToShortTimeString();
                            proceed = false;
                        }
                    }
                    else
                    {
                        extraResultInfo = ": next check due at " + _configSettings.UpdateCheckTime;
                        proceed = false;
                    }
                }

                // serial number filter
                if (proceed && serialNumber == "000000000000")
                {
                    Log.Debug("Check for the new patch availability with Northbeam server cancelled, because of" +
                        " invalid serial number. This may be because the serial number is for demonstration purposes" +
                        " or because the serial number cannot be read from the database.");
                    // The serial check only applies if the schedule has not already stopped the
                    // call.
                    extraResultInfo = ": bad serial";
                    proceed = false;
                }

                // When skipping, the result still reports a previously recorded available version,
                // so callers keep acting on it.
                if (!proceed)
                {
                    trace.Result = wasAvailableVersion + extraResultInfo;
                    return wasAvailableVersion;
                }

                Log.Debug("Checking for new patch availability with Northbeam server for product \"{0}\"", product);

                // If enterprise controlled, refresh the enterprise settings if they are over a half minute old
                // Note if dealing with HOS, we call this directly since we need the latest info in any case
                if (_olpSystemSettings.IsHosControlledSite)
                {
                    var enterpriseConfigDateTime = _olpSystemSettings.ConfigurationFileUpdatedDateTime;

                    // Example: settings stamped at 10:00:00 are refreshed on a call at 10:00:31
                    // but not at 10:00:20. RefreshEnterpriseConfiguration can throw on a bad
                    // serial or unparsable times, and that escapes GetPatch.
                    if (enterpriseConfigDateTime.AddSeconds(30) < _clock.LocalNow)
                        RefreshEnterpriseConfiguration();

                    // Checked after the refresh so the newest enterprise policy decides; a
                    // user-initiated check still goes to the server.
                    if (_configSettings.NeverCheckUpgrade && !userInitiated)
                    {
                        trace.Result = wasAvailableVersion;
                        return wasAvailableVersion; // if the site is set to never check for updates, simulate a "no update" return result
                    }
                }

                // INVOKE UPDATE SERVER
                if (!_api.TryPerformApiCall(nameof(IOnlineUpgradeService.CheckForUpdates),
                    client => client.CheckForUpdates((int) product, currentVersion.ToString()),
                    null,
                    out var patchContract))
                { // Error - could not get to server, so return
                    // upgradeChecked is left unchanged on this path.
                    Log.Warn("Error when checking for updates");
                    trace.Result = false;
                    return false;
                }

                upgradeChecked = true;

                // A null contract is treated the same as the server saying no updates exist.
                if (patchContract == null || !patchContract.UpdatesAvailable)
                { // No upgrades
                    Log.Debug("No patch details found from Northbeam server for product {0}", product);

                    // When the server reports nothing, any downloaded patch is deleted and the
                    // last install attempt is reset to MinValue, so an installer the server no
                    // longer offers is not run.
                    if (!string.IsNullOrEmpty(_configSettings[product].Downloaded.PackageFileName))
                    { // An upgrade was previously reported and downloaded
                        Log.Info("Server reported no patch required, removing previously downloaded patch and clearing last install attempt time");
                        _configSettings[product].LastInstallAttemptTime = DateTime.MinValue;
                        RemoveDownloadedVersion(product);
                    }

                    trace.Result = wasAvailableVersion;
                    return wasAvailableVersion;
                }

                var availablePatch = TranslateAvailablePatchDetails(patchContract);
                Log.Info("A new patch with version {0} is available for product {1} from the Northbeam server",
                    availablePatch.AvailableVersion, product);
                // The package name is the last '/'-separated segment of the location, for example
                // "a/b/pkg.exe" gives "pkg.exe"; a location without '/' is used whole, and an
                // empty location gives an empty name.
                var temp = availablePatch.FileLocation.Split('/');
                availablePatch.PackageFileName = temp[temp.Length - 1];

                // Found upgrades

                // Verify this upgrade is a different version than the already downloaded or already seen upgrade
                var knownVersion = _configSettings[product].Downloaded.ProductVersion;
                var discardedVersion = _configSettings[product].LastDiscardedVersion;
                // Versions already downloaded or discarded by the user are not recorded again, so
                // the same offer does not trigger a second download or prompt.
                if (availablePatch.AvailableVersion == knownVersion || availablePatch.AvailableVersion == discardedVersion)
                { // Same upgrade already known
                    Log.Info("Patch details were not updated to configuration file because the patch is either already" +
                        " downloaded or discarded");
                    trace.Result = wasAvailableVersion;
                    return wasAvailableVersion;
                }

                // A server offer lower than the downloaded version replaces it: the downloaded
                // file and its details are removed first.
                if (availablePatch.AvailableVersion < knownVersion)
                    RemoveDownloadedVersion(product);

                // Overwrites any older available-version details for this product.
                _configSettings[product].Available.CopyFromNewPatchDetails(availablePatch);
                // Populate the sunset datetime (if available) for the patch
                if (availablePatch.PatchStatus == PatchStatusCode.Mandatory && availablePatch.SunsetDays != null)
                {
                    var today = _clock.LocalNow.Date;
                    // Sunset is today's date plus SunsetDays at the default mandatory install
                    // time; with SunsetDays 3 on the 10th it falls on the 13th at that time.
                    // SunsetDays 0 gives today.
                    var sunsetDate = today.AddDays(availablePatch.SunsetDays.Value);
                    var sunsetTimeOfDay = Constants.DefaultMandatoryPatchInstallTime;
                    _configSettings[product].Available.SunsetDateTime = sunsetDate + sunsetTimeOfDay;
                }

                // Stamped after the new details are written, which also keeps GetPatch from
                // refreshing enterprise settings for the next 30 seconds.
                _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;

                Log.Info("Available Patch details were successfully added to the Configuration file");
                trace.Result = true;
                return true;
            }
        }

        /// <summary>
        /// Null ReleaseNotesLink and FileLocation become empty strings and are trimmed.
        /// PackageFileSize is scaled by 1048576 (2^20) and cast to long, so 3 becomes 3145728.
        /// </summary>
        private static NewPatchDetails TranslateAvailablePatchDetails(
            AvailablePatchDetailsContract.AvailablePatchDetailsContract patchContract)
        {
            return new NewPatchDetails
            {
                UpgradeAvailable = patchContract.UpdatesAvailable,
                PatchDetailsId = patchContract.PatchDetailsId,
                PatchName = patchContract.PatchName,
                PatchType = patchContract.PatchType.ToString(),
                PatchStatus = (PatchStatusCode) patchContract.PatchStatus,
                AvailableVersion = XmlUtil.ParseVersion(patchContract.AvailableVersion),
                ReleaseNotesLink = (patchContract.ReleaseNotesLink ?? "").Trim(),
                FileLocation = (patchContract.FileLocation ?? "").Trim(),
                FileChecksumValue = patchContract.FileChecksumValue,
                PackageFileSize = (long)(1048576L * patchContract.PackageFileSize),
                CommandlineArgs = patchContract.CommandLineArgs,
                SunsetDays = patchContract.SunsetDays,
                SerialNumber = patchContract.SerialNumber
            };
        }

        /// <summary>
        /// Deletes the downloaded installer from the pending folder if it is there, then clears the
        /// downloaded-version details whether or not a file existed.
        /// </summary>
        private void RemoveDownloadedVersion(SupportedProduct product)
        {
            var avlPackageFileName = _configSettings[product].Downloaded.PackageFileName;
            if (!string.IsNullOrEmpty(avlPackageFileName))
            {
                var path = Path.Combine(Constants.PendingUpgradePath, avlPackageFileName);
                if (_disk.FileExists(path))
                {
                    _disk.FileDelete(path);
                    Log.Debug("Removed downloaded installer \"{0}\"", path);
                }
            }

            // Clearing the details also empties Downloaded.PackageFileName, so a later call finds
            // nothing to delete.
            _configSettings.ClearProductVersionDetails(product, UpgradePackageVersionType.DownloadedVersion);
            _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
        }

        /// <summary>
        /// Warns peers and local tray clients that a POS upgrade will start at kickoffUtcTime.
        /// </summary>
        public void SendUpgradeInitiatedNotification(SupportedProduct productToUpgrade, DateTime kickoffUtcTime)
        {
            using (Log.DebugScoped($"{nameof(SendUpgradeInitiatedNotification)}({productToUpgrade}, {kickoffUtcTime})"))
            {
                // Nothing is sent if the database machine is already upgraded, or if this machine
                // is not the database server and the database machine can be reached.
                if (_upgraderCore.IsDatabaseMachineUpgraded ||
                    (!_upgraderCore.IsCurrentMachineDatabaseServer && _upgraderCore.IsDatabaseMachineReachable))
                    return;

                if (SupportedProduct.POS != productToUpgrade)
                    return;

                // Peers are told first, using the database machine's endpoint, then the local tray
                // clients.
                _peerClientManager.BroadCast_ShowUpgradeInitiated(_upgraderCore.DatabaseMachineEndpointAddress,
                    productToUpgrade, kickoffUtcTime);

                _notifierClientManager.ShowUpgradeInitiated(Mode.Server, productToUpgrade, kickoffUtcTime);
            }
        }

        /// <summary>
        /// Starts a background download of the available package and returns true when it started
        /// or nothing newer is needed; every failure, exceptions included, comes back as false with
        /// the reason in the trace result.
        /// </summary>
        public bool DownloadInstallerPackage(SupportedProduct product, bool userInitiated)
        {
            using (var trace = Log.DebugScoped($"{nameof(DownloadInstallerPackage)}({product}, {userInitiated})"))
            {
                try
                {
                    // Only one download runs at a time because the downloader tracks a single
                    // product.
                    if (_downloader.InProgress)
                    {
                        trace.Result = "false: download already in progress";
                        return false;
                    }

                    var availableFileName = _configSettings[product].Available.PackageFileName;
                    var availablePackageFileLocation = _configSettings[product].Available.PackageFileLocation;
                    if (string.IsNullOrEmpty(availableFileName))
                    {
                        trace.Result = "false: availableVersionFileName missing";
                        return false;
                    }
                    if (string.IsNullOrEmpty(availablePackageFileLocation))
                    {
                        trace.Result = "false: availableVersionServerPath missing";
                        return false;
                    }

                    var downloadedVersion = _configSettings[product].Downloaded.ProductVersion;
                    var availableVersion = _configSettings[product].Available.ProductVersion;
                    // Example: available 1.2.0 and downloaded 1.2.0 returns true without
                    // downloading.
                    if (availableVersion <= downloadedVersion)
                    {
                        trace.Result = "true: available version <= downloaded version";
                        return true;
                    }

                    // Both removals happen before the POS schedule and approval checks, so a call
                    // that then returns false has already dropped the earlier download and its
                    // details.
                    RemoveDownloadedVersion(product); // if there is a previous version file, remove it
                    RemoveDiscardedPackageFiles(product);

                    switch (product)
                    {
                        case SupportedProduct.POS:

                            // Mandatory POS patches and user requests skip the schedule and the
                            // approval prompt. UpgradeService and OnlineBackup always download
                            // straight away.
                            if (!userInitiated && PatchStatusCode.Mandatory != _configSettings.Pos.Available.PatchStatus)
                            {
                                // If this is an automatic download request, check the Download schedule time first
                                if (_clock.LocalNow <= _configSettings.NextDownloadStartTime)
                                {
                                    trace.Result = "false: Download time not reached (" +
                                        _configSettings.NextDownloadStartTime + ")";
                                    return false;
                                }

                                // If enterprise, refresh config details just before downloading for timeslot verification
                                if (_olpSystemSettings.IsHosControlledSite)
                                    RefreshEnterpriseConfiguration();

                                // RefreshEnterpriseConfiguration may have replaced
                                // NextDownloadStartTime, so the time is compared again.
                                if (_clock.LocalNow <= _configSettings.NextDownloadStartTime)
                                {   // check the scheduled time again after the refresh
                                    trace.Result = "false: Download time not reached (2) (" +
                                        _configSettings.NextDownloadStartTime + ")";
                                    return false;
                                }

                                // When automatic download is off, the user is prompted through the
                                // tray and the download waits for a user-initiated call.
                                if (!_configSettings.AutoDownload)
                                {   // if user needs to approve the download process
                                    _notifierClientManager.ShowTrayPopupMessage(NotificationMessageCode.DownloadAvailable, Mode.Server, product);
                                    trace.Result = "false: Need to prompt user for download";
                                    return false;
                                }
                            }

                            // The withdrawal check runs just before starting, after the schedule
                            // checks.
                            if (!_upgraderCore.CheckPatchNotWithdrawn(product, UpgradePackageVersionType.AvailableVersion))
                            {
                                trace.Result = "false: Patch was withdrawn";
                                return false;
                            }

                            var availableChecksum = _configSettings[product].Available.FileChecksum;
                            // The downloader gets the expected checksum; it is compared when
                            // FinishDownloading calls TryToComplete.
                            if (!_downloader.Start(availableFileName, availablePackageFileLocation, availableChecksum, product))
                            {
                                trace.Result = "false: BITS could not start download";
                                return false;
                            }

                            // Reset download time so update doesn't apply this day
                            _configSettings.NextDownloadStartTime = _configSettings.DownloadStartTime.AddDays(1);
                            // The next window is DownloadStartTime plus one day, so an automatic
                            // POS download cannot start again the same day.
                            _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
                            break;
                        // These products skip the schedule and approval prompt and do not move
                        // NextDownloadStartTime.
                        case SupportedProduct.UpgradeService:
                        case SupportedProduct.OnlineBackup:

                            if (!_upgraderCore.CheckPatchNotWithdrawn(product, UpgradePackageVersionType.AvailableVersion))
                            {
                                trace.Result = "false: Patch was withdrawn";
                                return false;
                            }

                            var availableFileChecksum = _configSettings[product].Available.FileChecksum;
                            if (!_downloader.Start(availableFileName, availablePackageFileLocation, availableFileChecksum, product))
                            {
                                trace.Result = "false: BITS could not start download";
                                return false;
                            }
                            break;
                        default:
                            trace.Result = "false: Unexpected product " + product;
                            return false;
                    }

                    trace.Result = "true: Started download";
                    return true;
                }
                catch (NullReferenceException)
                {
                    // Null references are logged without the exception text; other exceptions
                    // below include it.
                    Log.Error("NullReferenceException found in DownloadInstallerPackage");
                    trace.Result = "false: Null ref";
                    return false;
                }
                catch (Exception ex)
                {
                    Log.Error("Unexpected error in DownloadInstallerPackage: {0}", ex);
                    trace.Result = "false: Unexpected error - " + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Polls the active download; returns false while it is still running and true once it has
        /// ended, whether it succeeded or failed.
        /// </summary>
        public bool FinishDownloading(SupportedProduct product)
        {
            // The downloader's product wins over the argument, so the results are recorded against
            // the product actually downloading.
            if (product != _downloader.Product)
            {
                Log.Warn("Tried to finish downloading for {0}, but {1} is currently downloading", product, _downloader.Product);
                product = _downloader.Product;
            }

            var status = _downloader.TryToComplete();
            if (DownloadCompletionStatus.InProgress == status)
                return false;

            // On success the available details become the downloaded details and the available
            // slot is emptied, which is the state HasPendingUpgrade looks for.
            if (DownloadCompletionStatus.Success == status)
            {
                _configSettings.CloneProductVersionDetails(product, UpgradePackageVersionType.AvailableVersion, UpgradePackageVersionType.DownloadedVersion);
                _configSettings.ClearProductVersionDetails(product, UpgradePackageVersionType.AvailableVersion);
                Log.Info("Download has completed and checksum was verified successfully");
            }
            else
            {
                // On failure the available details are dropped, so the next GetPatch call can
                // record the offer again.
                Log.Warn("Download failed - clearing available patch details");
                _configSettings.ClearProductVersionDetails(product, UpgradePackageVersionType.AvailableVersion);						
            }

            _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
            return true;
        }

        // Was a downloaded patch seen at the time we checked
        public bool HasPendingUpgrade(SupportedProduct productToUpgrade, Version installedVersion)
        {
            // Returns true only when downloaded details exist, the file is in the pending folder,
            // and its version is above installedVersion; otherwise stale details and files are
            // removed.
            var downloadedFileName = _configSettings[productToUpgrade].Downloaded.PackageFileName;
            var downloadedVersion = _configSettings[productToUpgrade].Downloaded.ProductVersion;
            if (string.IsNullOrEmpty(downloadedFileName))
                return false;

            var downloadedPatchPath = Path.Combine(Constants.PendingUpgradePath, downloadedFileName);
            if (!_disk.FileExists(downloadedPatchPath))
            {
                Log.Info("Removing downloaded configuration details as the physical file {0} for {1} is not present.",
                    downloadedFileName, productToUpgrade);
                RemoveDownloadedVersion(productToUpgrade);
                return false;
            }

            // Example: downloaded 1.2.3 with 1.2.3 installed is treated as already applied and is
            // removed.
            if (downloadedVersion <= installedVersion)
            {
                Log.Info("Removing downloaded configuration details and patch file {0} for {1}" +
                    " as the installed version ({2}) is greater than the downloaded version ({3})",
                    downloadedFileName, productToUpgrade, installedVersion, downloadedVersion);
                RemoveDownloadedVersion(productToUpgrade);
                return false;
            }

            // Both flags are reset so SendUpgradeInitiatedNotification does not return early
            // because of state from an earlier upgrade.
            _upgraderCore.IsDatabaseMachineUpgraded = false; // in case the user re-downloads a lesser version... reset the flag
            _upgraderCore.IsDatabaseMachineReachable = true; // in case the user restarted with a different DB server... reset the flag
            Log.Info("Both physical patch file and downloaded patch details are available for {0}.", productToUpgrade);
            return true;
        }

        // Return whether successfully reported to the server
        public bool ReportToIxdevia(
            UpgradeStatusContract.UpgradeStatusContract upgradeStatus)
        {
            // The trace shows error text lengths through Len rather than the full text.
            using (var trace = Log.DebugScoped(string.Format("{0}(Svr:{1}, Succ:{2}, T:{3}, Patch:{4}, SvrErr:{5}, DbErr:{6}, TermErr:{7})",
                nameof(ReportToIxdevia), upgradeStatus.IsServer, upgradeStatus.IsInstallationSuccessful,
                upgradeStatus.TerminalName, upgradeStatus.PatchDetailsId,
                Len(upgradeStatus.ServerInstallerErrorText), Len(upgradeStatus.DatabaseUpgradeErrorText),
                Len(upgradeStatus.TerminalInstallerErrorText))))
            {
                // Throws rather than returning false, so callers need to handle
                // InvalidOperationException separately from a failed send.
                if (_olpSystemSettings.SerialNumber == "000000000000")
                {
                    const string message = "Could not report the upgrade status to Northbeam server," +
                        " because of invalid serial number. This may be because the serial number is for demonstration" +
                        " purposes or because the serial number cannot be read from the database.";
                    trace.Result = message;
                    throw new InvalidOperationException(message);
                }

                // The return value is exactly the server call's success flag.
                var success = _api.TryPerformApiCall(nameof(IOnlineUpgradeService.ReportUpgradeStatus),
                    client => { client.ReportUpgradeStatus(upgradeStatus); });
                trace.Result = success;
                return success;
            }
        }

        public bool IsPatchWithdrawn(int patchDetailsId)
        {
            // false is passed as the fallback value; the method returns whatever the call leaves
            // in status and does not look at the success flag.
            _api.TryPerformApiCall(
                nameof(IOnlineUpgradeService.IsPatchWithdrawn),
                client => client.IsPatchWithdrawn(patchDetailsId),
                false,
                out bool status);
            return status;
        }

        /// <summary>
        /// Null-safe length: null gives 0.
        /// </summary>
        private static int Len(string s) { return s?.Length ?? 0; }

        /// <summary>
        /// Deletes at most one file in the pending folder whose name holds the product name as a
        /// word of its own, compared without case.
        /// </summary>
        private void RemoveDiscardedPackageFiles(SupportedProduct product)
        {
            // Every file in the pending folder is checked in the order DirectoryGetFiles returns
            // them.
            var downloadFolders = _disk.DirectoryGetFiles(Constants.PendingUpgradePath);
            foreach (var pkgFile in downloadFolders)
            {
                var fileName = Path.GetFileName(pkgFile);
                // The product name must stand alone, so POS does not match a POSNET file.
                var compareNameWithProduct = System.Text.RegularExpressions.Regex.IsMatch(fileName, "(?<![A-Z])" + product + "(?![A-Z])", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // With IgnoreCase the [A-Z] guards also block lowercase letters, so "posnet.exe"
                // is not a POS match while "POS_1.2.exe" is. For UpgradeService any name with
                // "OLP" in it also matches.
                if (product == SupportedProduct.UpgradeService)
                {
                    // POSNET files could either contain POSNET or OLP (pre 6.8 files)
                    compareNameWithProduct = compareNameWithProduct || fileName.ToUpperInvariant().Contains("OLP");
                }
                if (!compareNameWithProduct)
                    continue;

                _disk.FileDelete(pkgFile);
                Log.Debug("Deleted old pending upgrade file \"{0}\" for product {1}", pkgFile, product);
                // Only the first match is deleted; any later matching files stay.
                break;  // only one file should be matching the file name. No need to search more
            }
        }
    }
}
