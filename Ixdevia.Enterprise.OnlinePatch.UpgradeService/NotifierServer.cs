/*
 * Exposes the upgrade service to notifier clients over WCF. Each public method is a service
 * operation that opens a debug log scope naming the caller's address, then forwards to the upgrade
 * core, the download manager, the communications provider or the shared configuration object. To
 * receive pushed notifications, a notifier must first register its duplex callback channel, which
 * is handed to the client manager. Download requests are split into control signals for the
 * running download and requests to start a new one. Installs are gated on the database location
 * and on a pending upgrade. Configuration values are read and written as strings keyed by name:
 * the SENTINEL product maps to typed service settings, and every other product goes to per-product
 * details.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using System.Globalization;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    /// <summary>
    /// Holds no state of its own beyond the injected collaborators and the static trace, so every
    /// operation acts through those shared objects.
    /// </summary>
    public class NotifierServer : INotifierServer
    {
        /// <summary>
        /// Only the reference is readonly; SetConfigurationValue and
        /// ClearProductDetailsFromConfiguration change this object in place.
        /// </summary>
        private readonly OlpConfig _configSettings;
        /// <summary>
        /// Static, so all instances share one trace source. DebugScoped returns a disposable scope
        /// whose Result text can be set before it closes, as InstallerPackageDownloadOperations
        /// does.
        /// </summary>
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.USForNotifier", "NotifSvr");
        private readonly UpgraderCore _upgraderCore;
        private readonly ICommunicationsProvider _communicator;
        private readonly INotifierClientManager _notifierClientManager;
        private readonly IDownloadManager _downloader;
        private readonly IOlpRegistry _registry;
        private readonly IDatabaseHelper _databaseHelper;

        /// <summary>
        /// Remote address of the current WCF caller, or "(local)" when the transport gives no
        /// endpoint property. Only valid inside an operation, because OperationContext.Current is
        /// null elsewhere.
        /// </summary>
        static private string ClientAddress
        {
            get
            {
                var operationContext = OperationContext.Current;
                var prop = operationContext.IncomingMessageProperties;
                object value;
                // TryGetValue leaves value null when the property is absent, so the as-cast below
                // gives null and the "(local)" branch is taken.
                prop.TryGetValue(RemoteEndpointMessageProperty.Name, out value);
                var endpoint = value as RemoteEndpointMessageProperty;
                return endpoint == null ? "(local)" : endpoint.Address;
            }
        }

        /// <summary>
        /// All seven dependencies are required. The checks run before any field is assigned, so a
        /// null argument throws before the instance is usable.
        /// </summary>
        public NotifierServer(UpgraderCore upgraderCore, OlpConfig configSettings, ICommunicationsProvider communicator, INotifierClientManager notifierClientManager, IDownloadManager downloader, IOlpRegistry registry, IDatabaseHelper databaseHelper)
        {
            if (upgraderCore == null) throw new ArgumentNullException("upgraderCore");
            if (configSettings == null) throw new ArgumentNullException("configSettings");
            if (communicator == null) throw new ArgumentNullException("communicator");
            if (notifierClientManager == null) throw new ArgumentNullException("notifierClientManager");
            if (downloader == null) throw new ArgumentNullException("downloader");
            if(registry == null) throw new ArgumentNullException("registry");
            if(databaseHelper == null) throw new ArgumentNullException("databaseHelper");
            _upgraderCore = upgraderCore;
            _configSettings = configSettings;
            _communicator = communicator;
            _notifierClientManager = notifierClientManager;
            _downloader = downloader;
            _registry = registry;
            _databaseHelper = databaseHelper;
        }

        /// <summary>
        /// Stores the caller's duplex callback so the service can push notifications, and returns
        /// the current mode so the notifier can sync its display.
        /// </summary>
        public Mode RegisterNotifierCallbackChannel()
        {
            using (Log.DebugScoped("Notifier Client {0} called RegisterNotifierCallbackChannel", ClientAddress))
            {
                try
                {
                    // GetCallbackChannel needs a duplex contract and an active operation. A
                    // failure here or inside RegisterNotifier lands in the catch below.
                    var notifier = OperationContext.Current.GetCallbackChannel<INotification>();
                    _notifierClientManager.RegisterNotifier(notifier);

                    return _upgraderCore.ServiceMode;
                }
                catch (Exception)
                {
                    Log.Error("Could not register notifier caller proxy.");
                    // The exception is swallowed and not written to the log, so the caller sees
                    // Mode.Unknown instead of a fault and must treat Unknown as a failed
                    // registration.
                    return Mode.Unknown;
                }
            }
        }

        public bool TryCheckForUpdatesFromIxdevia()
        {
            using (Log.DebugScoped("Notifier Client {0} called TryCheckForUpdatesFromIxdevia", ClientAddress))
            {
                // userInitiated is set to true because this request comes from the notifier. The
                // core's boolean result is returned unchanged.
                return _upgraderCore.CheckForUpdates(userInitiated: true);
            }
        }

        /// <summary>
        /// A non-NoSignal input controls the current download and ignores product; only NoSignal
        /// starts a new download for product.
        /// </summary>
        public bool TryDownloadUpdates(InputSignal inputSignal, SupportedProduct product)
        {
            using (Log.DebugScoped("Notifier Client {0} called TryDownloadUpdates({1}, {2})", ClientAddress, inputSignal, product))
            {
                // For example, Pause with any product goes to InstallerPackageDownloadOperations,
                // and the product argument is never read.
                if (inputSignal != InputSignal.NoSignal)
                    return InstallerPackageDownloadOperations(inputSignal);

                // Reached only for NoSignal. Success or failure of starting the download is
                // decided entirely by the core.
                return _upgraderCore.InitiateDownload(product, userInitiated: true);
            }
        }

        /// <summary>
        /// Returns true once the downloader call returns; it does not confirm that a download was
        /// active.
        /// </summary>
        private bool InstallerPackageDownloadOperations(InputSignal inputSignal)
        {
            using (var logicalOp = Log.DebugScoped("InstallerPackageDownloadOperations({0})", inputSignal))
            {
                // Each control case calls the downloader first and only then records the Result
                // text. An exception from the downloader leaves this method before the Result is
                // set and propagates to the caller.
                switch (inputSignal)
                {
                    case InputSignal.Pause:
                        _downloader.Pause();
                        logicalOp.Result = "true: Paused download";
                        return true;
                    case InputSignal.Resume:
                        _downloader.Resume();
                        logicalOp.Result = "true: Resumed download";
                        return true;
                    case InputSignal.Cancel:
                        _downloader.Cancel();
                        logicalOp.Result = "true: Cancelled download";
                        return true;
                    // NoSignal cannot reach here because the caller filters it, so this only
                    // catches unknown values.
                    default:
                        Log.Error("Unexpected input signal " + inputSignal);
                        logicalOp.Result = "false: Unexpected signal";
                        return false;
                }
            }
        }

        public bool TryInstallUpdates(SupportedProduct product)
        {
            using (Log.DebugScoped("Notifier Client {0} called TryInstallUpdates({1})", ClientAddress, product))
            {
                // Unless the registry allows any database directory, installing is refused when
                // the database file path differs from the default SQL data directory. Windows
                // paths are compared without case.
                if (!_registry.OlpAllowAnyDbDirectory)
                {
                    // The whole path strings are compared with no trimming or normalising. For
                    // example, a path with a trailing backslash does not match the same path
                    // without one, and the install is refused.
                    if (!_databaseHelper.DatabaseFilePath.Equals(_registry.DefaultSqlDataDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Error("Installation stopped: Ixdevia database is located at a different location. Contact Northwind helpdesk for assistance.");
                        return false;
                    }
                }

                // Nothing is installed unless the communicator reports a pending upgrade newer
                // than the installed version of this product.
                if (!_communicator.HasPendingUpgrade(product, _upgraderCore.GetProductVersion(product)))
                    return false;

                // Reached only after the directory check and the pending-upgrade check both pass.
                // The core's result is returned as is.
                return _upgraderCore.InitiateUpgrade(product);
            }
        }

        /// <summary>
        /// Snapshot for polling; not logged, so frequent calls don't flood the log. The fields are
        /// read one by one and may not be mutually consistent.
        /// </summary>
        public UpgradeStatus GetStatus()
        {
            // The object initializer reads each property once, in the order listed, from the core
            // and then the downloader.
            var status = new UpgradeStatus
            {
                Product = _upgraderCore.ProductToUpgrade,
                Mode = _upgraderCore.ServiceMode,
                Status = _upgraderCore.ApplicationStatus,
                DownloadedBytes = _downloader.DownloadedBytes,
                TotalBytes = _downloader.TotalBytes,
            };
            return status;
        }

        public int CheckForDownClientTerminals()
        {
            using (Log.DebugScoped("Notifier Client {0} called CheckForDownClientTerminals", ClientAddress))
            {
                // The count comes straight from the core; this method adds only the log scope.
                return _upgraderCore.CheckForDownClientTerminals();
            }
        }

        public bool TryStartReportUpgradeStatusTimer()
        {
            using (Log.DebugScoped("Notifier Client {0} called TryStartReportUpgradeStatusTimer", ClientAddress))
            {
                // Always reports true once the call returns. An exception from starting the timer
                // propagates instead of producing false.
                _upgraderCore.StartReportUpgradeStatusTimer();
                return true;
            }
        }

        /// <summary>
        /// OnlinePatch keys read the service's own settings; any other product reads per-product
        /// details, by version type when one is given. Unknown keys return an empty string.
        /// </summary>
        public string GetConfigurationValue(SupportedProduct product, string versionType, string keyName)
        {
            // Keys are matched by exact, case-sensitive string comparison in the switch below.
            if (SupportedProduct.SENTINEL == product)
            {
                switch (keyName)
                {
                    case "UpdateCheckTime":
                        // Invariant culture keeps the text format the same whatever the machine
                        // locale, so the notifier can parse it back.
                        return _configSettings.UpdateCheckTime.ToString(CultureInfo.InvariantCulture);
                    case "DownloadStartTime":
                        return _configSettings.DownloadStartTime.ToString(CultureInfo.InvariantCulture);
                    case "InstallStartTime":
                        return _configSettings.InstallStartTime.ToString(CultureInfo.InvariantCulture);
                    case "AutoDownload":
                        // bool.ToString gives "True" or "False". bool.TryParse in
                        // SetConfigurationValue accepts these without regard to case, so the value
                        // round-trips.
                        return _configSettings.AutoDownload.ToString();
                    case "AutoInstall":
                        return _configSettings.AutoInstall.ToString();
                    case "NeverCheckUpgrade":
                        return _configSettings.NeverCheckUpgrade.ToString();
                    case "TerminalRollout":
                        return _configSettings.TerminalRollout.ToString();
                    case "SiteOverwriteSettings":
                        return _configSettings.SiteOverwriteSettings.ToString();
                    case "ServerRediscoveryPeriodDays":
                        return _configSettings.ServerRediscoveryPeriodDays.ToString(CultureInfo.InvariantCulture);
                    case "ShutdownGracePeriodMinutes":
                        return _configSettings.ShutdownGracePeriodMinutes.ToString(CultureInfo.InvariantCulture);
                    case "NextDownloadStartTime":
                        return _configSettings.NextDownloadStartTime.ToString(CultureInfo.InvariantCulture);
                    case "NextInstallStartTime":
                        return _configSettings.NextInstallStartTime.ToString(CultureInfo.InvariantCulture);
                    case "LastUpdateCheckTimestamp":
                        if (_configSettings.LastUpdateCheckTimestamp != null) 
                            return _configSettings.LastUpdateCheckTimestamp.Value.ToString(CultureInfo.InvariantCulture);
                        // A null timestamp falls through to return an empty string, which
                        // SetConfigurationValue reads back as null.
                        break;
                    default:
                        // An unrecognised key for this product returns empty rather than throwing,
                        // so callers cannot tell an unknown key from an empty value.
                        return string.Empty;
                }
                return string.Empty;
            }
            // A null or empty versionType selects the overload without a version type. The string
            // is parsed only when it is present.
            if (string.IsNullOrEmpty(versionType))
            {
                return _configSettings.TryGetProductDetails(product, keyName);
            }

            // Enum.Parse is case-sensitive and throws on an unknown name, which faults the call.
            var packageVersionType = (UpgradePackageVersionType)Enum.Parse(typeof (UpgradePackageVersionType), versionType);
            // The lookup result from the configuration object is returned unchanged, whatever it
            // gives for a missing key.
            return _configSettings.TryGetProductDetails(product, packageVersionType, keyName);
        }

        /// <summary>
        /// Unparseable values fall back to fixed defaults rather than failing: times 15:00, 16:00
        /// and 17:00, AutoDownload, TerminalRollout and SiteOverwriteSettings true, AutoInstall and
        /// NeverCheckUpgrade false, 5 rediscovery days and a 3-minute grace period. Unknown
        /// OnlinePatch keys are ignored.
        /// </summary>
        public void SetConfigurationValue(SupportedProduct product, string versionType, string keyName, string value)
        {
            // The raw value is written into the debug log exactly as passed, before any parsing.
            using (Log.DebugScoped("Notifier Client {0} called SetConfigurationValue({1}, {2}, {3}, {4})", ClientAddress, product, versionType, keyName, value))
            {
                if (SupportedProduct.SENTINEL == product)
                {
                    switch (keyName)
                    {
                        case "UpdateCheckTime":
                            DateTime updateCheckTime;
                            // Parsed in the invariant culture that GetConfigurationValue writes.
                            // A time-only string such as "15:00:00" takes today's date.
                            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out updateCheckTime))
                                DateTime.TryParse("15:00:00", out updateCheckTime);

                            // For example, a value of "abc" fails the invariant parse, so the
                            // fallback gives today's date at 15:00, and that is stored.
                            _configSettings.UpdateCheckTime = updateCheckTime;
                            break;
                        case "DownloadStartTime":
                            DateTime downloadStartTime;
                            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out downloadStartTime))
                                DateTime.TryParse("16:00:00", out downloadStartTime);

                            // The same pattern as UpdateCheckTime, with a 16:00 fallback.
                            // NextDownloadStartTime below shares this default.
                            _configSettings.DownloadStartTime = downloadStartTime;
                            break;
                        case "InstallStartTime":
                            DateTime installStartTime;
                            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out installStartTime))
                                DateTime.TryParse("17:00:00", out installStartTime);

                            // The same pattern with a 17:00 fallback, which NextInstallStartTime
                            // below also uses.
                            _configSettings.InstallStartTime = installStartTime;
                            break;
                        case "LastUpdateCheckTimestamp":
                            // Empty clears the timestamp. Unlike the other keys, bad text throws a
                            // FormatException, because there is no fallback.
                            _configSettings.LastUpdateCheckTimestamp =
                                (string.IsNullOrEmpty(value))
                                    ? (DateTime?) null
                                    : DateTime.Parse(value, CultureInfo.InvariantCulture);
                            break;
                        case "AutoDownload":
                            bool autoDownload;
                            // bool.TryParse accepts only "true" or "false" in any case. Values
                            // such as "1" or "yes" fail and take the default.
                            if (!bool.TryParse(value, out autoDownload))
                                bool.TryParse("true", out autoDownload);

                            _configSettings.AutoDownload = autoDownload;
                            break;
                        case "AutoInstall":
                            bool autoInstall;
                            if (!bool.TryParse(value, out autoInstall))
                                bool.TryParse("false", out autoInstall);

                            _configSettings.AutoInstall = autoInstall;
                            break;
                        case "NeverCheckUpgrade":
                            bool neverCheckUpgrade;
                            if (!bool.TryParse(value, out neverCheckUpgrade))
                                bool.TryParse("false", out neverCheckUpgrade);
                            _configSettings.NeverCheckUpgrade = neverCheckUpgrade;
                            break;
                        case "TerminalRollout":
                            bool terminalRollout;
                            if (!bool.TryParse(value, out terminalRollout))
                                bool.TryParse("true", out terminalRollout);

                            _configSettings.TerminalRollout = terminalRollout;
                            break;
                        case "SiteOverwriteSettings":
                            bool siteOverwriteSettings;
                            if (!bool.TryParse(value, out siteOverwriteSettings))
                                bool.TryParse("true", out siteOverwriteSettings);

                            _configSettings.SiteOverwriteSettings = siteOverwriteSettings;
                            break;
                        case "ServerRediscoveryPeriodDays":
                            int serverRediscoveryPeriodDays;
                            // Any integer that parses is stored without a range check, so "0" or
                            // "-1" is kept. Only non-numeric text such as "seven" becomes 5.
                            if (!int.TryParse(value, out serverRediscoveryPeriodDays))
                                serverRediscoveryPeriodDays = 5;

                            _configSettings.ServerRediscoveryPeriodDays = serverRediscoveryPeriodDays;
                            break;
                        case "ShutdownGracePeriodMinutes":
                            int shutdownGracePeriodMinutes;
                            // As above, any parsed integer is stored as is, and only unparseable
                            // text gives the 3-minute default.
                            if (!int.TryParse(value, out shutdownGracePeriodMinutes))
                                shutdownGracePeriodMinutes = 3;

                            _configSettings.ShutdownGracePeriodMinutes = shutdownGracePeriodMinutes;
                            break;
                        case "NextDownloadStartTime":
                            DateTime nextDownloadStartTime;
                            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out nextDownloadStartTime))
                                DateTime.TryParse("16:00:00", out nextDownloadStartTime);

                            _configSettings.NextDownloadStartTime = nextDownloadStartTime;
                            break;
                        case "NextInstallStartTime":
                            DateTime nextInstallStartTime;
                            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out nextInstallStartTime))
                                DateTime.TryParse("17:00:00", out nextInstallStartTime);

                            _configSettings.NextInstallStartTime = nextInstallStartTime;
                            break;
                    }
                }
                else
                {
                    // Non-SENTINEL products mirror the dispatch in GetConfigurationValue. An
                    // unknown versionType name makes Enum.Parse throw on the next branch.
                    if (string.IsNullOrEmpty(versionType))
                    {
                        _configSettings.TrySetProductDetails(product, keyName, value);
                    }
                    else
                    {
                        var packageVersionType = (UpgradePackageVersionType) Enum.Parse(typeof (UpgradePackageVersionType), versionType);
                        _configSettings.TrySetProductDetails(product, packageVersionType, keyName, value);
                    }
                }
            }
        }

        /// <summary>
        /// versionType arrives already typed here, so no parsing step can fail. The clearing itself
        /// is done entirely by the configuration object.
        /// </summary>
        public void ClearProductDetailsFromConfiguration(SupportedProduct product, UpgradePackageVersionType versionType)
        {
            using (Log.DebugScoped("Notifier Client {0} called ClearProductDetailsFromConfiguration({1}, {2})", ClientAddress, product, versionType))
            {
                // This operation only opens the log scope and delegates; it returns nothing, so
                // callers get no signal whether any details existed.
                _configSettings.ClearProductVersionDetails(product, versionType);
            }
        }
    }
}
