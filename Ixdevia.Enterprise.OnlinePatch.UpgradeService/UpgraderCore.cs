#region Namespaces

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusContract;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders;
using Timer = System.Timers.Timer;

#endregion

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    /// <summary>
    /// This class performs the actual "core" work of upgrading. All of the actual upgrade process logic, as it were,
    /// lives in this class.
    /// </summary>
    /// <remarks>
    /// Multithreading:
    /// <para>
    /// Methods in this class can be called by multiple threads:
    /// </para>
    /// <list type="number">
    /// <item>
    /// The <see cref="Timer"/> thread, which is responsible for calling <see cref="TimerThread(object)"/> at a set
    /// interval. This thread should do all of the work or state transition, but not directly report upgrade status
    /// (that requires getting a message from the Upgrade Worker)
    /// </item>
    /// <item>
    /// Responding to a .NET remote call. These threads may check upgrade status or request management of the Killer
    /// Thread.
    /// </item>
    /// </list>
    /// </remarks>
    public class UpgraderCore : IDisposable
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeCore.UpgraderCore", "UCore");
        private const int MaxDbNormalStateCount = 4;
        private const int MaxDbUpgradeChecks = 4;
        private const double PostInstallerWaitMinutes = 5;
        private const double MaximumRemoteInstallWaitTimeMinutes = 60;
        private const int MinimumUpgradeKickoffDelaySeconds = 6;
        private const int SleepInterval = 30 * 1000;
        private const int ReportUpgradeStatusTimerInterval = 900000; // 15 mins in milliseconds
        private readonly ISessionInfoProvider _sessionInfoProvider;
        private readonly IProcessController _processController;
        private readonly IDatabaseHelper _databaseHelper;
        private readonly IDownloadManager _downloadManager;
        private readonly IErrorReportLog _errorReportLog;
        private readonly IOlpEnvironment _environment;
        private readonly IOlpRegistry _registry;
        private readonly IFileSystem _disk;
        private readonly IClock _clock;
        private readonly INotifierClientManager _notifierClientManager;
        private readonly IServerProvider _notifierServerProvider;
        private readonly IOlsClientProvider _onlineUpgradeClientProvider;
        private readonly IPeerClientManager _peerClientManager;
        private readonly IServerProvider _peerServerProvider;
        private readonly IOlpSystemSettings _olpSystemSettings;
        private readonly IProcessKiller _processKiller;
        private readonly IServiceModeDiscovery _serviceModeDiscovery;
        private readonly IUpgradeClient _upgradeClient;
        private readonly IUpgradeWorkerSetup _upgradeWorkerSetup;
        private readonly OlpConfig _configSettings;
        private readonly ProductManager _productManager;
        private readonly LogCleaner _logCleaner;
        private readonly ManualResetEvent _timerStopEvent = new ManualResetEvent(false);
        private readonly AutoResetEvent _statusChangedEvent = new AutoResetEvent(false);
        private readonly Timer _reportUpgradeStatusTimer;
        private readonly ArchiveCleaner _archiveCleaner;
        private ICommunicationsProvider _communicator;
        private IServiceHostController _peerHost;
        private IServiceHostController _notifierHost;
        private UpgradeStatusContract _upgradeStatus;
        private OlpThread _timerThread;
        private DateTime _reportTimerStartTime;
        private DateTime _lastStateTransitionTime;
        private DateTime _lastRunningInstallerTime;
        private DateTime _lastLegacyCleanupUtcTime;
        private DateTime? _upgradeKickOffTimeUtc;
        private bool _isHosControlledSite;
        private int _dbUpgradeCheckCounter;
        private int _dbNormalStateCounter;
        private int _installationSuccessClientTerminalsCount;
        private string _databaseMachineName;

        public event EventHandler<EventArgs> StopRequested;
        
        /// <summary>
        /// Gets the current Service Mode.  Service Mode may be Server, Client, or unknown. It cannot be set... It is
        /// determined automatically by looking at what's installed on the machine.
        /// </summary>
        public Mode ServiceMode { get; private set; }

        /// <summary>
        /// Gets the machine name of the current databases server.
        /// </summary>
        public string DatabaseMachineEndpointAddress { get; private set; }

        /// <summary>
        /// Gets a value indicating whether if the this machine is the database server.
        /// </summary>
        public bool IsCurrentMachineDatabaseServer { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the database server machine is reachable.
        /// </summary>
        public bool IsDatabaseMachineReachable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the database server machine has been upgraded.
        /// </summary>
        public bool IsDatabaseMachineUpgraded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the database server machine has been reported for upgrade.
        /// </summary>
        public bool IsDatabaseMachineUpgradeInProgress { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the database server machine has been reported as upgraded.
        /// </summary>
        public bool IsDatabaseMachineUpgradeReported { get; set; }
        
        /// <summary>
        /// Gets the status of the UpgradeService and UpgradeWorker
        /// </summary>
        public UpgraderApplicationStatus ApplicationStatus
        {
            get
            {
                return _applicationStatus;
            }

            private set
            {
                // Setting the same value is a no-op. The transition time is not reset, and the
                // timer thread is not woken.
                if (_applicationStatus == value)
                {
                    return;
                }

                Log.Info("ApplicationStatus changed from {0} to {1}", _applicationStatus, value);

                _applicationStatus = value;
                // The remote-install timeout and the post-installer wait measure elapsed time from
                // this timestamp. Any real change of state therefore restarts those clocks.
                _lastStateTransitionTime = _clock.LocalNow;
                // Wakes the timer thread through WaitAny so that the new state is distributed to
                // notifiers and processed straight away.
                _statusChangedEvent.Set();
            }
        }

        /// <summary>
        /// Gets the status of the <see cref="SupportedProduct"/> being upgraded. POS is the only product at this point,
        /// but this should be thought of more generically.
        /// </summary>
        public SupportedProduct ProductToUpgrade
        {
            get
            {
                return _productToUpgrade;
            }

            private set
            {
                if (_productToUpgrade == value)
                {
                    return;
                }

                Log.Info("ProductToUpgrade changed from {0} to {1}", _productToUpgrade, value);

                _productToUpgrade = value;
            }
        }

        /// <summary>
        /// Perform some constructor argument validation we couldn't do as part of the constructor call.
        /// </summary>
        /// <typeparam name="T">The type that is checked.</typeparam>
        /// <param name="value">The value of the type is checked.</param>
        /// <param name="name">The name of the parameter which is used to throw the argument exception which is raised
        /// when value is null.</param>
        /// <returns>Returns the non value.</returns>
        private static T Validate<T>(T value, string name) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }

            return value;
        }

        /// <summary>
        /// Initializes a new instance of the UpgraderCore class.
        /// </summary>
        /// <param name="databaseHelper">An object that allows OLP to interact with the database.</param>
        /// <param name="disk">Allows OLP to perform operations on disk files.</param>
        /// <param name="clock">Allows OLP to read the current time.</param>
        /// <param name="environment">Allows OLP to gain access to the LocalMachineName.</param>
        /// <param name="processController">Allows OLP to create a new process by executing a program.</param>
        /// <param name="registry">Allows OLP to interact with OLP registry keys.</param>
        /// <param name="sessionInfoProvider">Allows OLP to get the UserSid for the console user.</param>
        /// <param name="configSettings">Object that encapsulates the configuration file for OLP.</param>
        /// <param name="downloadManager">Allows OLP to download the files necessary for upgrade.</param>
        /// <param name="errorReportLog">Allows OLP to read the InstallerError.log and DatabaseError.log.</param>
        /// <param name="notifierClientManager">Allows OLP to communicate with the tray applications.</param>
        /// <param name="onlineUpgradeClientProvider">Allows OLP to communicate with the OnlineUpgradeService.</param>
        /// <param name="peerClientManager">Allows OLP to communicate with the other OLP on terminals.</param>
        /// <param name="notifierServerProvider">
        /// Allows OLP to create the service host and the communicator for the tray applications.
        /// </param>
        /// <param name="peerServerProvider">
        /// Allows OLP to create the service host and the communicator for other OLPs on terminals.
        /// </param>
        /// <param name="olpSystemSettings">Allows OLP to manage managed profiles.</param>
        /// <param name="processKiller">Allows OLP to kill POS process runs on UpgradeService.</param>
        /// <param name="serviceModeDiscovery">Allows OLP to manage environment registry keys.</param>
        /// <param name="upgradeClient">
        /// Allows OLP to communicate with the OLP on database server machine and get the status and other details about
        /// the <see cref="Application"/> upgrade.
        /// </param>
        /// <param name="upgradeWorkerSetup">Allows OLP to install Upgrade Worker.</param>
        /// <param name="productManager">Allows OLP to find the installed version number or if its installed at all.</param>
        public UpgraderCore(
            IDatabaseHelper databaseHelper,
            IFileSystem disk,
            IClock clock,
            IOlpEnvironment environment,
            IProcessController processController,
            IOlpRegistry registry,
            ISessionInfoProvider sessionInfoProvider,
            OlpConfig configSettings,
            IDownloadManager downloadManager,
            IErrorReportLog errorReportLog,
            INotifierClientManager notifierClientManager,
            IOlsClientProvider onlineUpgradeClientProvider,
            IPeerClientManager peerClientManager,
            IServerProvider notifierServerProvider,
            IServerProvider peerServerProvider,
            IOlpSystemSettings olpSystemSettings,
            IProcessKiller processKiller,
            IServiceModeDiscovery serviceModeDiscovery,
            IUpgradeClient upgradeClient,
            IUpgradeWorkerSetup upgradeWorkerSetup,
            ProductManager productManager)
        {
            _databaseHelper = Validate(databaseHelper, "databaseHelper");
            _disk = Validate(disk, "disk");
            _clock = Validate(clock, "clock");
            _environment = Validate(environment, "environment");
            _processController = Validate(processController, "processController");
            _registry = Validate(registry, "registry");
            _sessionInfoProvider = Validate(sessionInfoProvider, "sessionInfoProvider");
            _configSettings = Validate(configSettings, "configSettings");
            _downloadManager = Validate(downloadManager, "downloadManager");
            _errorReportLog = Validate(errorReportLog, "errorReportLog");
            _notifierClientManager = Validate(notifierClientManager, "notifierClientManager");
            _onlineUpgradeClientProvider = Validate(onlineUpgradeClientProvider, "onlineUpgradeClientProvider");
            _peerClientManager = Validate(peerClientManager, "peerClientManager");
            _notifierServerProvider = Validate(notifierServerProvider, "notifierServerProvider");
            _peerServerProvider = Validate(peerServerProvider, "peerServerProvider");
            _olpSystemSettings = Validate(olpSystemSettings, "OlpSystemSettings");
            _processKiller = Validate(processKiller, "processKiller");
            _productManager = Validate(productManager, "productManager");
            _serviceModeDiscovery = Validate(serviceModeDiscovery, "serviceModeDiscovery");
            _upgradeClient = Validate(upgradeClient, "upgradeClient");
            _upgradeWorkerSetup = Validate(upgradeWorkerSetup, "upgradeWorkerSetup");

            _archiveCleaner = new ArchiveCleaner(disk, clock);
            ServiceMode = Mode.Unknown;
            _reportTimerStartTime = _clock.LocalNow;
            // The starting value is one day minus one minute in the past.
            // RemoveLegacyInstallations therefore first runs about one minute after construction
            // rather than immediately or a day later.
            _lastLegacyCleanupUtcTime = _clock.UtcNow.AddDays(-1).AddMinutes(1);
            _installationSuccessClientTerminalsCount = 0;

            _logCleaner = new LogCleaner(disk, clock);
            // Download progress is relayed to the tray applications as it arrives. The status
            // itself does not change on progress.
            _downloadManager.Progress += (sender, args) =>
            {
                _notifierClientManager.DistributeStatusChange();
            };
            // These handlers run on the download manager's thread, not the timer thread. They can
            // therefore change ApplicationStatus at any time, including in the middle of a tick.
            _downloadManager.StatusChanged += (sender, args) =>
            {
                ProductToUpgrade = _downloadManager.Product;
                switch (_downloadManager.DownloadStatus)
                {
                    case DownloadStatus.Downloaded:
                    case DownloadStatus.Error:
                    case DownloadStatus.Cancelled:
                        ApplicationStatus = UpgraderApplicationStatus.Downloading;
                        // The setter already signals the event when the status changes. This extra
                        // Set also wakes the timer when the status was already Downloading, so
                        // FinishDownloading runs promptly for a terminal download state.
                        _statusChangedEvent.Set();
                        return;
                    case DownloadStatus.TransientError:
                    case DownloadStatus.Downloading:
                        ApplicationStatus = UpgraderApplicationStatus.Downloading;
                        return;
                    case DownloadStatus.Paused:
                        ApplicationStatus = UpgraderApplicationStatus.Paused;
                        break;
                }
            };

            // The report timer fires every 15 minutes from StartReportUpgradeStatusTimer until
            // every terminal has reported its success.
            _reportUpgradeStatusTimer = new Timer(ReportUpgradeStatusTimerInterval);
            _reportUpgradeStatusTimer.Elapsed += ReportUpgradeStatusTimerElapsed;
        }

        private UpgraderApplicationStatus _applicationStatus;
        private SupportedProduct _productToUpgrade;

        /// <summary>
        /// Fetches the version number for the product
        /// </summary>
        /// <param name="product">The product for which to fetch the version number</param>
        /// <returns>The version number of the product (or null if not installed)</returns>
        public Version GetProductVersion(SupportedProduct product)
        {
            return _productManager.GetProvider(product).InstalledVersion;
        }

        /// <summary>
        /// Initialises the service
        /// </summary>
        /// <returns>True if successful, false otherwise</returns>
        public bool Initialise()
        {
            ProductToUpgrade = SupportedProduct.SENTINEL;
            ApplicationStatus = UpgraderApplicationStatus.Unknown;
            IsDatabaseMachineUpgradeReported = false;
            IsDatabaseMachineReachable = true;

            FileManager.CreateRequiredDirectories(_disk);

            // The installer key is seeded with idle values only when it is created here. Values
            // already present, for example from a worker that is still running, are left
            // untouched.
            if (_registry.TryCreateInstallerKey())
            {
                _registry.UpgradeProgress = InstallProgressStatus.Normal;
                _registry.UpgradeStatus = UpgraderApplicationStatus.Normal;
            }

            // Any earlier timer thread is stopped and joined before the stop event is reset.
            // Resetting first could leave an old thread running alongside the new one.
            StopTimer();
            _timerStopEvent.Reset();
            _timerThread = new OlpThread(TimerThread) { Name = "Timer (" + OlpThread.CurrentThread.Name + ")" };
            _timerThread.Start();
            Log.Debug("Timers started");

            return true;
        }

        /// <summary>
        /// Starts upgrading a given product, which was determined to be available and downloaded
        /// </summary>
        /// <param name="productToUpgrade">The product to upgrade</param>
        /// <returns>True if the product could be upgraded, false otherwise</returns>
        public bool InitiateUpgrade(SupportedProduct productToUpgrade)
        {
            // For POS on a server that is not the database machine, the database machine must be
            // upgraded first. The request is redirected there, and this machine does not start its
            // own install, unless the database machine was found unreachable.
            if (productToUpgrade == SupportedProduct.POS
                && ServiceMode == Mode.Server
                && !IsCurrentMachineDatabaseServer
                && !IsDatabaseMachineUpgraded
                && IsDatabaseMachineReachable)
            {
                Log.Debug("Trying to install POS on database machine");
                if (TryInstallOnDatabaseMachine(SupportedProduct.POS))
                {
                    Log.Info("Database machine upgrade in progress");
                    return true;
                }

                return false;
            }

            Log.Info("Initiating upgrade of {0}", productToUpgrade);
            // No communicator exists until mode discovery has succeeded. Without one, nothing can
            // be announced.
            if (_communicator == null)
            {
                return false;
            }

            if (productToUpgrade == SupportedProduct.SENTINEL)
            {
                Log.Warn("Could not prepare for upgrade, invalid product - {0}", productToUpgrade);
                return false;
            }

            // On the database machine in server mode, the downloaded patch is checked against the
            // online service before installing. A withdrawn patch is deleted and the upgrade
            // refused.
            if (ServiceMode == Mode.Server
                && !IsDatabaseMachineUpgraded
                && IsCurrentMachineDatabaseServer
                && !CheckPatchNotWithdrawn(productToUpgrade, UpgradePackageVersionType.DownloadedVersion))
            {
                return false;
            }

            // An upgrade only starts from Normal. A second request while a download, install or
            // remote wait is active returns false.
            if (ApplicationStatus != UpgraderApplicationStatus.Normal)
            {
                return false;
            }

            // There is a minimum kick-off delay of 6 s, which gives time for the notification
            // below to reach peers and trays.
            _upgradeKickOffTimeUtc = _clock.UtcNow.AddSeconds(MinimumUpgradeKickoffDelaySeconds);

            if (productToUpgrade == SupportedProduct.POS && !IsDatabaseMachineUpgraded)
            {
                // For POS before the database machine is done, the server or database machine
                // waits for the configured shutdown grace period, so that POS users can close
                // down.
                if (ServiceMode == Mode.Server || IsCurrentMachineDatabaseServer)
                {
                    _upgradeKickOffTimeUtc = _clock.UtcNow.AddMinutes(_configSettings.ShutdownGracePeriodMinutes);
                }
            }

            // The install attempt is persisted only once. A resumed UpgradeInitiated that already
            // has InstallationInProgress set keeps its original LastInstallAttemptTime, which
            // CanUpgrade uses for its one-day lockout.
            if (_configSettings.ServiceStatus != UpgraderApplicationStatus.UpgradeInitiated
                || !_configSettings[productToUpgrade].InstallationInProgress)
            {
                // ApplicationStatus is still Normal here because of the check above. The persisted
                // status is updated to UpgradeInitiated only later, by TimerBody or by
                // DetermineModeAndInitialise.
                _configSettings.ServiceStatus = ApplicationStatus;
                _configSettings[productToUpgrade].InstallationInProgress = true;
                _configSettings[productToUpgrade].LastInstallAttemptTime = _clock.LocalNow;

                // We want to guarantee only one InstallationInProgress at a time - mark the rest false
                foreach (var product in _configSettings.Products)
                {
                    if (product.Id != productToUpgrade && product.InstallationInProgress)
                    {
                        Log.Warn("Product {0} was already in progress! Setting to false.", product.Id);
                        product.InstallationInProgress = false;
                    }
                }
                
                if (ServiceMode == Mode.Server)
                {
                    // On the server, bumping this timestamp makes clients see a newer
                    // configuration and re-fetch it in RefreshClientConfiguration.
                    _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
                }
            }

            ProductToUpgrade = productToUpgrade;
            ApplicationStatus = UpgraderApplicationStatus.UpgradeInitiated;
            
            // The cast is safe because _upgradeKickOffTimeUtc was assigned above on this path.
            _communicator.SendUpgradeInitiatedNotification(productToUpgrade, (DateTime)_upgradeKickOffTimeUtc);

            // A database machine running as a client forwards the kick-off time, so the terminals
            // prepare for POS being replaced at the same moment.
            if (IsCurrentMachineDatabaseServer
                && ServiceMode == Mode.Client
                && productToUpgrade == SupportedProduct.POS)
            {
                _upgradeClient.PrepareTerminalsForUpgrade(
                    productToUpgrade, (DateTime)_upgradeKickOffTimeUtc);
            }

            Log.Info("Preparing for upgrade");
            return true;
        }

        /// <summary>
        /// Initiates the download of the given product
        /// </summary>
        /// <param name="product">The product to download</param>
        /// <param name="userInitiated">If true, download was initiated by a user, not by the update service</param>
        /// <returns>True if the download was initiated, false otherwise</returns>
        public bool InitiateDownload(SupportedProduct product, bool userInitiated)
        {
            Log.Info("Initiating download of {0} ({1})", product, userInitiated ? "user initiated" : "automatic");

            if (ApplicationStatus != UpgraderApplicationStatus.Normal)
            {
                Log.Warn("State was {0}, downloads can only start when the state is Normal", ApplicationStatus);
                return false;
            }

            // The status only moves to Downloading once the communicator has accepted the download
            // request.
            if (!_communicator.DownloadInstallerPackage(product, userInitiated))
            {
                return false;
            }

            ProductToUpgrade = product;
            ApplicationStatus = UpgraderApplicationStatus.Downloading;
            _configSettings.ServiceStatus = UpgraderApplicationStatus.Downloading;
            
            return true;
        }

        /// <summary>
        /// Initiates the upgrade of the database machine.
        /// </summary>
        public void InitiateDbMachineUpgrade()
        {
            Log.Info("Initiating DB machine upgrade");
            ApplicationStatus = UpgraderApplicationStatus.DbMachineUpgradeInProgress;
            _configSettings.ServiceStatus = ApplicationStatus;
            _registry.UpgradeStatus = ApplicationStatus;
            IsDatabaseMachineUpgradeReported = false;
        }

        /// <summary>
        /// Starts the Report Upgrade Status Timer.
        /// </summary>
        public void StartReportUpgradeStatusTimer()
        {
            _reportUpgradeStatusTimer.Enabled = true;
            _reportTimerStartTime = _clock.LocalNow;
            Log.Info("Report Upgrade Status Timer has been started.");
        }

        /// <summary>
        /// Check for updates
        /// </summary>
        /// <param name="userInitiated">Whether update is userInitiated</param>
        public bool CheckForUpdates(bool userInitiated)
        {
            if (_communicator == null)
            {
                return false;
            }

            if (userInitiated)
            {
                Log.Debug("User initiated an update check");
            }

            var modified = false;

            foreach (var product in _productManager.InstalledProducts)
            {
                var provider = _productManager.GetProvider(product);
                // GetPatch may set modified through ref even when it returns false. The return
                // value means a patch is available for this product.
                if (_communicator.GetPatch(product, provider.InstalledVersion, provider.SerialNumber, userInitiated, ref modified))
                {
                    // We are a server, Insisting on AlwaysAutoDownload & AlwaysAutoInstall products if User initiated.
                    if (!userInitiated || provider.AlwaysAutoDownload)
                    {
                        InitiateDownload(product, userInitiated);
                    }
                }
            }

            if (ServiceMode == Mode.Server)
            {
                // The last-check timestamp is recorded only on the server, and only when the check
                // changed something.
                if (modified)
                {
                    _configSettings.LastUpdateCheckTimestamp = _clock.LocalNow;
                }
            }

            return modified;
        }

        /// <summary>
        /// Starts the process killer thread and prepares POS folder for remote upgrade
        /// </summary>
        /// <param name="productToUpgrade">
        /// The product to be upgraded<see cref="SupportedProduct"/>
        /// </param>
        public void StartKillerThreadForRemoteUpgrade(SupportedProduct productToUpgrade)
        {
            Log.Debug("Starting killer thread for remote upgrade of {0}", productToUpgrade);

            // Without a provider there is no list of executables to kill, so the request is
            // dropped and the status stays unchanged.
            if (!_productManager.HasProvider(productToUpgrade))
            {
                Log.Error("Product list does not contain {0}", productToUpgrade);
                return;
            }

            // Entering RemoteUpgradeInProgress starts the 60-minute remote-install timeout in
            // State_RemoteInProgress.
            ApplicationStatus = UpgraderApplicationStatus.RemoteUpgradeInProgress;
            // The killer thread keeps the product's executables closed so the remote installer can
            // replace them.
            _processKiller.Start(_productManager.GetProvider(productToUpgrade).ProductRelatedExes, ServiceMode, true);
            _notifierClientManager.ShowRemoteUpgradeInProgress(productToUpgrade);
        }

        /// <summary>
        /// Stops the process killer thread and reverse the prepared POS folder changes if already not done so
        /// </summary>
        public void StopKillerThreadForRemote()
        {
            // Only the matching start call is undone. A late or duplicate stop request in any
            // other state is ignored.
            if (ApplicationStatus != UpgraderApplicationStatus.RemoteUpgradeInProgress)
            {
                Log.Info("Ignoring stop killer thread request, as not waiting for a remote upgrade.");
                return;
            }

            Log.Debug("Stopping killer thread for remote");
            _notifierClientManager.ClearRemoteUpgradeInProgress();
            _processKiller.Stop();
            // The processes killed for the remote install are started again before normal
            // operation resumes.
            _processKiller.RestartProcesses();
            ApplicationStatus = UpgraderApplicationStatus.Normal;
            _configSettings.ServiceStatus = ApplicationStatus;
        }

        /// <summary>
        /// Reports upgrade status to OLS - either directly or via OLP server.
        /// </summary>
        /// <param name="applicationStatus">Upgrade status to be reported, i.e either success or failure</param>
        /// <param name="installerError">Installer failure message</param>
        /// <param name="databaseError">Database failure message</param>
        /// <param name="patchDetailsId">Identifier of the patch which was applied</param>
        /// <param name="isServerMode">Whether the report is being made by the Server</param>
        /// <param name="terminalName">
        /// Client terminal name that is passed from client terminal OLP to Server terminal OLP
        /// </param>
        public void ReportUpgradeStatus(
            UpgraderApplicationStatus applicationStatus,
            string installerError,
            string databaseError,
            int patchDetailsId,
            bool isServerMode,
            string terminalName)
        {
            if (ServiceMode == Mode.Server)
            {
                bool isInstallationSuccessful = applicationStatus == UpgraderApplicationStatus.UpgradeSuccess;
                // The report counts as coming from the database machine when the terminal name
                // matches its name, ignoring case.
                bool isReportFromDbServer = string.Compare(_databaseMachineName, terminalName, StringComparison.InvariantCultureIgnoreCase) == 0;
                
                // A failed report from a terminal starts the report timer. The timer then sends
                // the failure after 15 minutes, or later once the terminal has been retried.
                if (!isInstallationSuccessful && !isServerMode)
                {
                    StartReportUpgradeStatusTimer();
                }

                var upgradeStatus = new UpgradeStatusContract
                {
                    PatchDetailsId = patchDetailsId,
                    IsServer = isServerMode,
                    IsInstallationSuccessful = isInstallationSuccessful,
                    InstallationDateTime = _clock.UtcNow,
                    TerminalName = terminalName,
                    LastErrorUtcDateTime = isInstallationSuccessful ? (DateTime?)null : _clock.UtcNow,
                    DatabaseUpgradeErrorText = !isInstallationSuccessful && isServerMode ? databaseError : null,
                    ServerInstallerErrorText = !isInstallationSuccessful && isServerMode ? installerError : null,
                    TerminalInstallerErrorText = !isInstallationSuccessful && !isServerMode ? installerError : null
                };

                if (isInstallationSuccessful && !isServerMode)
                {
                    _installationSuccessClientTerminalsCount++;
                }

                // The database machine's own result is reported to the online service immediately.
                // Terminal results are collected and reported by the timer.
                if (isReportFromDbServer)
                {
                    IsDatabaseMachineUpgradeInProgress = false;
                    ReportToIxdevia(upgradeStatus);
                    if (isInstallationSuccessful)
                    {
                        IsDatabaseMachineUpgraded = true;
                        if (!isServerMode)
                        {
                            // A successful database machine upgrade that was reported in client
                            // mode unblocks the server's own POS install.
                            InitiateUpgrade(SupportedProduct.POS);

                            // Handling delayed reporting by the database server machine
                            _installationSuccessClientTerminalsCount++;
                        }
                    }
                }
                else
                {
                    // A server with no client terminals has nobody to wait for, so it reports its
                    // own result directly.
                    if (isServerMode && _databaseHelper.TotalClientTerminals == 0)
                    {
                        ReportToIxdevia(upgradeStatus);
                    }
                    else if (isServerMode || !isInstallationSuccessful)
                    {
                        // The report timer sends the server's own result, or a terminal's failure.
                        _upgradeStatus = upgradeStatus;
                    }
                }

                // The error log is written on every server-side report, successful or not.
                _errorReportLog.Write(installerError, databaseError);
            }
            else if (ServiceMode == Mode.Client)
            {
                // In client mode the communicator is always a ClientCommunicator, because
                // RebuildCommunicatorAndHost creates it by mode.
                var communicator = (ClientCommunicator)_communicator;
                bool isReported = communicator.ReportUpgradeStatus(applicationStatus, installerError, databaseError, patchDetailsId, terminalName);
                if (isReported && IsCurrentMachineDatabaseServer)
                {
                    IsDatabaseMachineUpgradeReported = true;
                }
            }
        }

        /// <summary>
        /// Checks for the terminals that are not UP.
        /// </summary>
        /// <returns>The number of terminals that are yet to register the UpgradeService.</returns>
        public int CheckForDownClientTerminals()
        {
            // The count is clamped at 0. More registered peers than terminals in the database, for
            // example stale entries, never gives a negative down count.
            int downTerminalCount = Math.Max(0, _databaseHelper.TotalClientTerminals - _peerClientManager.ClientCount);
            Log.Debug("Checked for down terminals. Found {0} terminals to be down.", downTerminalCount);
            return downTerminalCount;
        }

        /// <summary>
        /// Checks for whether the patch is withdrawn on the server.
        /// </summary>
        /// <param name="productToUpgrade">
        /// The product to be upgraded <see cref="SupportedProduct"/>.
        /// </param>
        /// <param name="versionType">
        /// Type of Olp product version <see cref="UpgradePackageVersionType"/>.
        /// </param>
        /// <returns>Returns true if patch is not withdrawn else returns false.</returns>
        public bool CheckPatchNotWithdrawn(
            SupportedProduct productToUpgrade, UpgradePackageVersionType versionType)
        {
            if (_communicator == null)
            {
                return false;
            }

            // Only the server talks to the online service. On other machines the patch is treated
            // as not withdrawn so that callers carry on.
            if (ServiceMode != Mode.Server)
            {
                Log.Error("CheckPatchNotWithdrawn called on client machine - this should never happen");
                return true;
            }

            // While the database machine upgrade is running, the patch is not re-checked, so an
            // install that has already started is not interrupted.
            if (IsDatabaseMachineUpgradeInProgress)
            {
                return true;
            }

            var patchDetailsId = _configSettings[productToUpgrade][versionType].PatchDetailsId;
            // A PatchDetailsId of 0 means no recorded patch, which is treated as not installable.
            if (patchDetailsId == 0)
            {
                Log.Info("Checking for patch withdrawn status, Patch details are invalid or not found in configuration.");
                return false;
            }

            // ServiceMode is Server here, so the communicator was built as a ServerCommunicator.
            var communicator = (ServerCommunicator)_communicator;
            if (!communicator.IsPatchWithdrawn(patchDetailsId))
            {
                return true;
            }

            if (versionType == UpgradePackageVersionType.DownloadedVersion)
            {
                // Patch is withdrawn. Clear last known updated patch details, delete the installer, reset config
                _archiveCleaner.RemoveWithdrawnInstaller(_configSettings[productToUpgrade].Downloaded);
                _configSettings.ClearProductVersionDetails(productToUpgrade, UpgradePackageVersionType.DownloadedVersion);
                // Resetting the attempt time clears the one-day lockout in CanUpgrade, so a
                // replacement patch can install without waiting.
                _configSettings[productToUpgrade].LastInstallAttemptTime = DateTime.MinValue;
                _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
                Log.Info("Patch is withdrawn and downloaded patch details have been deleted.");
            }
            else if (versionType == UpgradePackageVersionType.AvailableVersion)
            {
                _configSettings.ClearProductVersionDetails(productToUpgrade, UpgradePackageVersionType.AvailableVersion);
                _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
                Log.Info("Patch is withdrawn and available patch details have been deleted.");
            }

            return false;
        }

        /// <summary>
        /// Determines if this machine is a client or server, and restarts any timers.
        /// </summary>
        /// <returns>
        /// True if the mode could be determined and all processes have been sucessfully re-initialised, 
        /// false if there was a problem OR mode is currently considered unknown because PCI is still running and POS
        /// may not be configured yet.
        /// </returns>
        private bool DetermineModeAndInitialise()
        {
            bool isDbServer;
            // The database machine is resolved before mode discovery because the communicator and
            // hosts need IsCurrentMachineDatabaseServer.
            VerifyDatabaseConnection(out isDbServer);
            IsCurrentMachineDatabaseServer = isDbServer;

            bool isManagedProfileDiscovery;
            
            ServiceMode = _serviceModeDiscovery.DetermineServiceRunningMode(out isManagedProfileDiscovery);
            _isHosControlledSite = isManagedProfileDiscovery;

            if (ServiceMode == Mode.Unknown)
            {
                // ServiceMode could not be discovered - either there was an error in mode discovery, or
                // there is no profile setup. Either way, we don't know if this is a client or a server, so we can't do
                // anything else.
                Log.Debug("ServiceMode still unknown, cannot determine state.");
                return false;
            }

            // Hosts and communicator are created before the persisted state is replayed below,
            // because InitiateUpgrade and TryInstallOnDatabaseMachine need _communicator.
            RebuildCommunicatorAndHost(ServiceMode, isDbServer);
            RefreshConfiguration();

            DownloadStatus downloadStatus = _downloadManager.DownloadStatus;
            // An unfinished download from a previous run is restored first. The persisted status
            // switch below may then override it.
            switch (downloadStatus)
            {
                case DownloadStatus.Downloading:
                    Log.Debug("Found download in progress");
                    ApplicationStatus = UpgraderApplicationStatus.Downloading;
                    ProductToUpgrade = _downloadManager.Product;
                    break;
                case DownloadStatus.Paused:
                    Log.Debug("Found paused download");
                    ApplicationStatus = UpgraderApplicationStatus.Paused;
                    ProductToUpgrade = _downloadManager.Product;
                    break;
                case DownloadStatus.TransientError:
                    Log.Debug("Found download in progress with a transient error");
                    ApplicationStatus = UpgraderApplicationStatus.Downloading;
                    ProductToUpgrade = _downloadManager.Product;
                    break;
            }

            Log.Debug("Previous status was {0}", _configSettings.ServiceStatus);
            switch (_configSettings.ServiceStatus)
            {
                // A service restart during UpgradeInProgress resumes through ResumingUpgrade.
                // UpdateStateMachine then reads ServiceStatus, which is still UpgradeInProgress,
                // and calls State_ResumeUpgrade.
                case UpgraderApplicationStatus.UpgradeInProgress:
                    ApplicationStatus = UpgraderApplicationStatus.ResumingUpgrade;
                    break;
                case UpgraderApplicationStatus.UpgradeInitiated:
                    // An initiated upgrade older than 15 minutes, measured from the last
                    // configuration update, is abandoned rather than started late.
                    if ((_clock.LocalNow - _olpSystemSettings.ConfigurationFileUpdatedDateTime).TotalMinutes > 15)
                    {
                        _configSettings.ServiceStatus = UpgraderApplicationStatus.Normal;
                        ApplicationStatus = UpgraderApplicationStatus.Normal;
                        if (ServiceMode == Mode.Server)
                        {
                            _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
                        }
                    }
                    else
                    {
                        // The product being upgraded is recovered from the InstallationInProgress
                        // flag. Only one product carries that flag at a time, because
                        // InitiateUpgrade enforces it.
                        foreach (SupportedProduct product in _productManager.InstalledProducts)
                        {
                            if (_configSettings[product].InstallationInProgress)
                            {
                                ProductToUpgrade = product;
                                break;
                            }
                        }

                        // InitiateUpgrade starts only from Normal and sets the rest of the state.
                        if (ApplicationStatus == UpgraderApplicationStatus.Unknown)
                        {
                            ApplicationStatus = UpgraderApplicationStatus.Normal;
                        }

                        if (InitiateUpgrade(ProductToUpgrade))
                        {
                            Log.Info("An installation for {0} was about to start", ProductToUpgrade);
                        }
                        else
                        {
                            _configSettings.ServiceStatus = ApplicationStatus;
                        }
                    }
                    break;
                case UpgraderApplicationStatus.UpgradeSuccess:
                    // Products are cast to nullable so that FirstOrDefault returns null when no
                    // product is in progress, rather than the enum's default value.
                    var product2 = _productManager.InstalledProducts.Cast<SupportedProduct?>().FirstOrDefault(
                        x => _configSettings[x.Value].InstallationInProgress);

                    if (product2 != null)
                    {
                        ProductToUpgrade = product2.Value;
                        ApplicationStatus = _configSettings.ServiceStatus;
                    }
                    else
                    {
                        Log.Error("Could not determine which product was being upgraded last time the service was running");
                        ApplicationStatus = UpgraderApplicationStatus.Normal;
                        break;
                    }

                    var packageFileName = _configSettings[ProductToUpgrade].Downloaded.PackageFileName;
                    var upgradeParameters = _configSettings[ProductToUpgrade].Downloaded.CommandLineArgs;                    
                    Log.Debug("Updated package file: {0} {1}", packageFileName, upgradeParameters);

                    Log.Info("An installation for {0} succeeded", ProductToUpgrade);
                    break;
                case UpgraderApplicationStatus.DbMachineUpgradeInProgress:
                    ApplicationStatus = _configSettings.ServiceStatus;
                    if (ServiceMode == Mode.Server)
                    {
                        Log.Info("An installation for POS was in progress on database server machine. Retrieving status.");
                        IsDatabaseMachineUpgradeInProgress = true;
                        // The server re-queries the database machine to decide whether its upgrade
                        // is still running. If that machine cannot be queried, the server falls
                        // back to Normal.
                        if (!TryInstallOnDatabaseMachine(SupportedProduct.POS))
                        {
                            Log.Info("Could not get the status on database server machine");
                            ApplicationStatus = UpgraderApplicationStatus.Normal;
                            _configSettings.ServiceStatus = ApplicationStatus;
                        }
                    }
                    else
                    {
                        Log.Info("Database machine upgrade was initiated earlier but download of patch file failed");
                        ApplicationStatus = UpgraderApplicationStatus.Normal;
                        _configSettings.ServiceStatus = ApplicationStatus;
                    }

                    break;
                case UpgraderApplicationStatus.UpgradeFailed:
                    ApplicationStatus = _configSettings.ServiceStatus;
                    Log.Info("An installation for {0} failed before", ProductToUpgrade);
                    break;
                default:
                    // Applies when ServiceStatus == Unknown, happens if previously initialising
                    if (ApplicationStatus == UpgraderApplicationStatus.Unknown)
                    {
                        ApplicationStatus = UpgraderApplicationStatus.Normal;
                    }
                    _configSettings.ServiceStatus = ApplicationStatus;
                    break;
            }

            _upgradeStatus = new UpgradeStatusContract();
            if (ServiceMode == Mode.Server)
            {
                DateTime nextDownload = _configSettings.NextDownloadStartTime;
                // Schedule times whose date is before today are reset to the configured daily
                // start times. Stale dates would otherwise make CanUpgrade treat the install time
                // as long reached.
                if (nextDownload.Date < _clock.LocalNow.Date)
                {
                    _configSettings.NextDownloadStartTime = _configSettings.DownloadStartTime;
                }

                var nextInstall = _configSettings.NextInstallStartTime;
                if (nextInstall.Date < _clock.LocalNow.Date)
                {
                    _configSettings.NextInstallStartTime = _configSettings.InstallStartTime;
                }

                _upgradeStatus.IsServer = true;
            }

            return true;
        }

        /// <summary>
        /// Connects to the database and checks if the database is located locally.
        /// </summary>
        /// <param name="isDbServer">If true define the running instance as the database server.</param>
        private void VerifyDatabaseConnection(out bool isDbServer)
        {
            _databaseMachineName = _serviceModeDiscovery.GetDatabaseServerName();
            // The literal "(local)" stands for this machine, so it is mapped to the real machine
            // name before comparisons and address resolution.
            if (_databaseMachineName == "(local)")
            {
                _databaseMachineName = _environment.LocalMachineName;
            }

            var databaseServerAddress = _environment.ResolveIpForHostname(_databaseMachineName);
            DatabaseMachineEndpointAddress = "net.tcp://" + databaseServerAddress + ":" + Constants.PortNumber + "/UpgradeService";

            // Is this machine hosting the HOS database?
            isDbServer = string.Equals(_databaseMachineName, _environment.LocalMachineName, StringComparison.OrdinalIgnoreCase);
            
            Log.Debug("Local: {0} ({1}) DB: {2} ({3}) WCF: {4} IsDB: {5}",
                _environment.LocalMachineName,
                _environment.LocalMachineIpAddress,
                databaseServerAddress == _databaseMachineName ? "" : _databaseMachineName,
                databaseServerAddress,
                DatabaseMachineEndpointAddress,
                isDbServer);

            string username, password;
            var secureAccess = new SecureAccess(_registry, _environment, _clock);
            secureAccess.GetTerminalCredentials(SecureAccess.SecureAccessKey, out username, out password);

            // The terminal account is created only when the stored credentials are not already
            // valid.
            if (_olpSystemSettings.AreCredentialsOk())
            {
                return;
            }
            
            // If this desktop is the database server machine, it can write to the EOS_Terminals table directly.
            // Otherwise, it needs to ask the database server machine to create credentials for it and write them to
            // the database.
            if (isDbServer)
            {
                try
                {
                    _databaseHelper.CreateTerminalAccount(username, password);
                    Log.Info("Created credentials for current machine: {0} and wrote it to registry", _environment.LocalMachineName);
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to create credentials for current machine: {0}, {1}", _environment.LocalMachineName, ex);
                }
            }
            else
            {
                _peerClientManager.CreateTerminalAccount(DatabaseMachineEndpointAddress, username, password);
            }
        }

        /// <summary>
        /// Rebuilds the communicator and ServiceHost, in cases where these have not been built yet of they are no
        /// longer active.
        /// </summary>
        /// <param name="serviceMode">The service mode running.</param>
        /// <param name="isDbServer">If true define the running instance as the database server.</param>
        private void RebuildCommunicatorAndHost(Mode serviceMode, bool isDbServer)
        {
            switch (serviceMode)
            {
                case Mode.Server:
                    _communicator = new ServerCommunicator(
                        this, _olpSystemSettings, _configSettings, _notifierClientManager, _peerClientManager,
                        _downloadManager, _onlineUpgradeClientProvider, _disk, _clock);
                    break;
                case Mode.Client:
                    _communicator = new ClientCommunicator(
                        isDbServer, _notifierClientManager, _upgradeClient, _configSettings, _disk, _clock);
                    break;
                default:
                    throw new InvalidOperationException("Tried to create communicator, but mode is unknown");
            }

            _peerHost = BuildHost("PeerServer", _peerServerProvider, _peerHost);
            _notifierHost = BuildHost("NotifierServer", _notifierServerProvider, _notifierHost);
        }

        /// <summary>
        /// Builds WCF ServiceHost
        /// </summary>
        /// <param name="name">Name of the service</param>
        /// <param name="provider"><see cref="IServerProvider"/></param>
        /// <param name="host">
        /// <see cref="IServiceHostController"/>service host controller object to host Upgrade service
        /// </param>
        /// <returns><see cref="IServiceHostController"/>service host controller object to host Upgrade service</returns>
        private IServiceHostController BuildHost(string name, IServerProvider provider, IServiceHostController host)
        {
            // An open host from an earlier build is closed first, so that the new host can bind
            // the same endpoint.
            if (host != null && host.State == CommunicationState.Opened)
            {
                Log.Debug("Close WCF service for {0}", name);
                host.Close();
            }

            // The new host is bound to the current _communicator, so the communicator must be
            // rebuilt before the hosts, as RebuildCommunicatorAndHost does.
            host = provider.CreateServiceHost(this, _communicator);
            if (host == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to create service host for {0}!", name));
            }

            Log.Debug("Opened WCF service host for {0}", name);
            return host;
        }

        /// <summary>
        /// Simple function that waits until timer times out or an status change notification at which time,
        /// <see cref="TimerBody"/> gets executed.
        /// <para>
        /// This thread calls <see cref="TimerBody"/> once every interval. The definition of time is
        /// implementation-dependent, and subject to change. The time taken to execute the iteration is NOT added to the
        /// delay, so this thread will gradually slow down over time with busy timers.
        /// </para>
        /// </summary>
        /// <param name="arg">Nothing important. All of the relevant information is in class fields.</param>
        private void TimerThread(object arg)
        {
            if (OlpThread.CurrentThread.Name == null)
            {
                OlpThread.CurrentThread.Name = "Timer";
            }

            var timerTicks = 0;
            // The first tick runs after 500 ms, so mode discovery starts soon after the service
            // starts.
            var currentTimerInterval = 500;
            var currentErrorInterval = 2000;
            var eventHandles = new WaitHandle[] {_timerStopEvent, _statusChangedEvent};
            int signalledIndex;

            // Loop until the stop event (index 0) is signalled. A status-change signal (index 1)
            // wakes the loop early, so a state transition is handled at once instead of after the
            // full interval. A timeout returns WaitHandle.WaitTimeout, which is neither 0 nor 1,
            // so the body still runs on every timeout.
            while ((signalledIndex = WaitHandle.WaitAny(eventHandles, currentTimerInterval)) != 0)
            {
                // Only a status change is pushed to the tray notifiers. A plain timeout runs the
                // body without telling the tray applications anything.
                if (signalledIndex == 1)
                {
                    _notifierClientManager.DistributeStatusChange();
                }

                try
                {
                    using (var timerScope = Log.LogicalOp("OLP: TimerElapsed {0} {1}", timerTicks++, ApplicationStatus))
                    {
                        var newInterval = TimerBody();

                        // If something has returned a new interval, quit early
                        currentTimerInterval = newInterval ?? SleepInterval;
                    }

                    // A successful iteration resets the error backoff, so the next failure starts
                    // again at 2 s.
                    currentErrorInterval = 2000;
                }
                catch (TypeInitializationException ex)
                {
                    // A type that failed to initialise will keep failing on every tick, so
                    // retrying is pointless. The service asks to stop instead.
                    Log.Fatal("TypeInitializationException detected in Timer, possible mismatched version state. Exiting service: {0}", ex);
                    RequestStop();
                }
                catch (Exception ex)
                {
                    Log.Error("Error in timer: {0}", ex);
                    // The error backoff doubles after each consecutive failure: 2 s, 4 s, 8 s, 16
                    // s, then 30 s, where it stays capped at SleepInterval.
                    currentTimerInterval = currentErrorInterval;
                    currentErrorInterval *= 2;
                    if (currentErrorInterval > SleepInterval)
                    {
                        currentErrorInterval = SleepInterval;
                    }
                }
            }

            // The worker is only told about the shutdown after the loop has exited. This covers
            // both Dispose and RequestStop after the worker has been launched.
            UpgradeWorkerSynchronization.NotifyWorkerThatServiceIsShuttingDown();

            Log.Debug("Timer thread terminating");
        }
        
        /// <summary>
        /// This is the meat of the timer, when timer gets timed out this will get called.
        /// <para>
        /// This is one iteration. This function is called from Timer_Elapsed, and per-tick timer logging is
        /// implemented here. If a required initialisation failed, this function causes a short return with a short
        /// interval, so that the initialisation can be re-attempted soon.
        /// </para>
        /// </summary>
        /// <returns>When the timer should fire next. If null, the default SleepInterval is used.</returns>
        private int? TimerBody()
        {
            // Initialisation is retried on every tick until both the mode and the status are
            // known. Until then, none of the state-machine code below runs.
            if (ServiceMode == Mode.Unknown || ApplicationStatus == UpgraderApplicationStatus.Unknown)
            {
                // While a local worker is still running the previous install, discovery is
                // deferred. Running discovery now could rebuild hosts or rewrite state that the
                // worker still owns.
                if (UpgradeWorkerSynchronization.IsUpgradeInProgress())
                {
                    Log.Debug("Local upgrade still in progress - postponing initialisation");
                    return null;
                }

                using (Log.DebugScoped("Trying to determine mode & initial state"))
                {
                    if (!DetermineModeAndInitialise())
                    {
                        return null;
                    }
                }
            }

            // A client cannot do anything until the server has published its machine name into the
            // system settings. Returning null simply retries on the next default interval.
            if (ServiceMode == Mode.Client && string.IsNullOrEmpty(_olpSystemSettings.UpgradeMasterMachineName))
            {
                Log.Debug("Upgrade service is running in client mode but could not determine the server terminal name.");
                return null;
            }

            _logCleaner.CleanUpLogs();
            RefreshConfiguration();
            // UpdateStateMachine only computes the next state. It is applied here so that the
            // in-memory status and the persisted ServiceStatus always change together.
            UpgraderApplicationStatus? queuedStatus = UpdateStateMachine();

            if (queuedStatus != null)
            {
                ApplicationStatus = queuedStatus.Value;
                _configSettings.ServiceStatus = ApplicationStatus;
            }

            if (ApplicationStatus == UpgraderApplicationStatus.UpgradeInProgress)
            {
                // UpgradeInProgress is polled every second so that worker completion, which the
                // registry reflects, is picked up quickly.
                return 1000;
            }

            if (ApplicationStatus == UpgraderApplicationStatus.UpgradeInitiated && _upgradeKickOffTimeUtc.HasValue)
            {
                var minimumSleep = 1000;
                TimeSpan kickOffInterval = _upgradeKickOffTimeUtc.Value - _clock.UtcNow;
                // Sleep exactly until the kick-off time, but never less than 1 s. This also holds
                // when the kick-off time is already past and the difference is negative. For
                // example, a kick-off 6 s away gives 6000 ms, and one 3 s in the past gives 1000
                // ms.
                var sleepInterval = Math.Max(minimumSleep, (int)kickOffInterval.TotalMilliseconds);
                Log.Debug(
                    "Sleeping {0} ms until {1} (currently {2})",
                    sleepInterval, _upgradeKickOffTimeUtc.Value, _clock.UtcNow);
                return sleepInterval;
            }

            return null;
        }

        /// <summary>
        /// Figures out what the new <see cref="ApplicationStatus"/> should be.
        /// <para>Various bits of state are read from disk or checked by this function.</para>
        /// </summary>
        /// <returns>The new <see cref="ApplicationStatus"/> value, or null if no change.</returns>
        private UpgraderApplicationStatus? UpdateStateMachine()
        {
            // Each state handler returns the next state, or null to stay. TimerBody applies the
            // result.
            switch (ApplicationStatus)
            {
                case UpgraderApplicationStatus.Normal:
                case UpgraderApplicationStatus.Paused:
                // Unknown is handled like Normal, so a missed initialisation still reaches the
                // normal checks.
                case UpgraderApplicationStatus.Unknown:
                    return State_Normal();

                case UpgraderApplicationStatus.DbMachineUpgradeInProgress:
                    return State_DbInProgress();

                case UpgraderApplicationStatus.Downloading:
                    if (_communicator == null)
                    {
                        return null;
                    }

                    // The status returns to Normal once the download is finished, and State_Normal
                    // then picks up the pending upgrade.
                    if (_communicator.FinishDownloading(ProductToUpgrade))
                    {
                        return UpgraderApplicationStatus.Normal;
                    }

                    return UpgraderApplicationStatus.Downloading;

                case UpgraderApplicationStatus.ResumingUpgrade:
                    // ResumingUpgrade is only entered after a restart. The persisted status tells
                    // whether the worker had actually been launched.
                    var status = _configSettings.ServiceStatus;
                    switch (status)
                    {
                        case UpgraderApplicationStatus.ResumingUpgrade:
                            {
                                return UpgraderApplicationStatus.Normal; // upgrade could not be started, so retry.
                            }
                        case UpgraderApplicationStatus.UpgradeInProgress:
                            {
                                return State_ResumeUpgrade(); // upgrade was already running when Upgrader service restarted
                            }
                    }
                    // Any other persisted status leaves ResumingUpgrade unchanged on this tick.
                    break;

                case UpgraderApplicationStatus.RemoteUpgradeInProgress:
                    return State_RemoteInProgress();

                case UpgraderApplicationStatus.UpgradeInitiated:
                    return State_UpgradeInitiated();

                case UpgraderApplicationStatus.UpgradeInProgress:
                    return State_InProgress();

                case UpgraderApplicationStatus.UpgradeFailed:
                    return State_Complete(false);

                case UpgraderApplicationStatus.UpgradeSuccess:
                    return State_Complete(true);

                default:
                    return null;
            }

            return null;
        }

        /// <returns>Returns In progress product or null if it cant find one.</returns>
        private SupportedProduct? GetInProgressProduct()
        {
            foreach (var product in _productManager.InstalledProducts)
            {
                if (_configSettings[product].InstallationInProgress)
                {
                    Log.Info("{0} had an installation in progress", product);
                    return product;
                }
            }

            return null;
        }

        /// <summary>
        /// Called when service shuts down whilst an installation is still in progress.
        /// </summary>
        private UpgraderApplicationStatus? State_ResumeUpgrade()
        {
            var inProgressProduct = GetInProgressProduct();
            // The in-progress flag from configuration takes priority. Otherwise the product
            // already in memory is used.
            ProductToUpgrade = inProgressProduct ?? ProductToUpgrade;

            if (ProductToUpgrade == SupportedProduct.SENTINEL)
            {
                return UpgraderApplicationStatus.Normal;
            }

            // The registry is the channel shared with the worker. Normal means the worker finished
            // successfully, UpgradeFailed means it failed, and UpgradeInProgress means it is still
            // in progress.
            var state = _registry.UpgradeStatus;
            Log.Info("Read the registry setting Upgrade Status: {0} ({1})", state, (int)state);

            // Leftover worker files are cleaned up before the result is acted on. A failure here
            // is only logged.
            if (!_upgradeWorkerSetup.CleanupWorker())
            {
                Log.Warn("Could not clean up worker");
            }

            switch (state)
            {
                case UpgraderApplicationStatus.UpgradeInProgress:
                    Log.Info("An installation for {0} was already in progress", ProductToUpgrade);
                    return UpgraderApplicationStatus.UpgradeInProgress;
                case UpgraderApplicationStatus.Normal:
                    Log.Info("The Upgrade Status from the registry is Normal, transitioning to UpgradeSuccess.");
                    return UpgraderApplicationStatus.UpgradeSuccess;
                case UpgraderApplicationStatus.UpgradeFailed:
                    Log.Info("The Upgrade Status from the registry is UpgradeFailed, transitioning to UpgradeFailed.");
                    return UpgraderApplicationStatus.UpgradeFailed;
                default:
                    Log.Info("An installation for {0} was in progress (registry status {1})", ProductToUpgrade, state);
                    // Any other registry value keeps ResumingUpgrade, and the check is repeated on
                    // the next tick.
                    return null;
            }
        }

        /// <summary>
        /// Called on service startup once configured time has been reached for a particular product install.
        /// </summary>
        /// <remarks>
        /// At this point we know to perform an install as the "UpgradeInitiated" setting was stored.
        /// </remarks>
        private UpgraderApplicationStatus? State_UpgradeInitiated()
        {
            var now = _clock.UtcNow;
            // A null kick-off time compares as false, so the upgrade proceeds at once.
            if (now < _upgradeKickOffTimeUtc)
            {
                return null;
            }

            Log.Info("Starting upgrade for {0}", ProductToUpgrade);

            // Show a little informational popup to the user
            _notifierClientManager.ShowTrayPopupMessage(NotificationMessageCode.UpgradeInProgress, ServiceMode, ProductToUpgrade);

            // PrepareUpgrade has already reset the persisted status when it returns false, so the
            // upgrade simply goes back to Normal.
            if (!PrepareUpgrade(ProductToUpgrade))
            {
                return UpgraderApplicationStatus.Normal;
            }

            // On this failure ExecuteUpgradeWithWorker has already written UpgradeFailed into the
            // registry.
            if (!ExecuteUpgradeWithWorker(ProductToUpgrade))
            {
                return UpgraderApplicationStatus.UpgradeFailed;
            }

            Log.Debug("Upgrade worker started, shutting down");

            // The service stops itself after handing off to the worker. After restart,
            // State_ResumeUpgrade reads the worker's result from the registry.
            RequestStop();
            return UpgraderApplicationStatus.UpgradeInProgress;
        }

        /// <summary>
        /// Initiates the upgrader core to act as if SCM asked it to gracefully end.
        /// </summary>
        private void RequestStop()
        {
            // The handler is copied to a local first, so an unsubscribe on another thread cannot
            // make it null between the check and the call.
            var handler = StopRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private UpgraderApplicationStatus? State_Complete(bool success)
        {
            // State_Complete handles both success and failure. Every kill thread is stopped first,
            // locally and on the terminals, so that POS can restart.
            _processKiller.Stop();

            if (ServiceMode == Mode.Server)
            {
                _peerClientManager.BroadCast_StopKillerThread(DatabaseMachineEndpointAddress);
            }
            else if (IsCurrentMachineDatabaseServer && ServiceMode == Mode.Client)
            {
                _upgradeClient.BeginBroadcastStopKillerThread();
            }

            Log.Info("Upgrade process finished with status - {0}", ApplicationStatus);

            // The report is sent while ProductToUpgrade is still set, because the patch id lookup
            // depends on it.
            ReportOwnCompletion();

            // Only archive installer if update was successful, so you can easily redo or troubleshoot failed installs
            if (success)
            {
                // Archiving and moving the patch details both read Downloaded for
                // ProductToUpgrade, so they must run before the product is cleared below.
                ArchiveInstaller();
                SetPatchDetailsForClient();
            }

            var tryCount = 0;
            // The delete is retried up to 10 more times, 1 s apart, while a file inside the folder
            // is still held.
            while (!FileManager.DeleteTempExtractedFolder(_disk) && tryCount++ < 10)
            {
                // There retires are because there is a document called "log.txt" in that root folder
                _clock.Sleep(1000);
            }
            
            _configSettings[ProductToUpgrade].InstallationInProgress = false;
            if (success)
            {
                // Only a success clears the attempt time. A failure keeps it, which blocks a retry
                // for one day through CanUpgrade.
                _configSettings[ProductToUpgrade].LastInstallAttemptTime = DateTime.MinValue;
            }

            if (ServiceMode == Mode.Server)
            {
                _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
            }

            ProductToUpgrade = SupportedProduct.SENTINEL;

            if (IsCurrentMachineDatabaseServer)
            {
                IsDatabaseMachineUpgraded = true;
            }

            // The registry is reset to idle so that the next start does not read a finished
            // install as still in progress.
            _registry.UpgradeStatus = UpgraderApplicationStatus.Normal;
            _registry.UpgradeProgress = InstallProgressStatus.Normal;

            return UpgraderApplicationStatus.Normal;
        }

        private UpgraderApplicationStatus? State_RemoteInProgress()
        {
            // A client terminal repeats its registration on every tick while waiting, so the
            // server keeps its address current. The server itself does not register with itself,
            // as in VerifyServerAlive.
            if (ServiceMode != Mode.Server)
            {
                _upgradeClient.RegisterClientTerminal(_environment.LocalMachineIpAddress);
            }

            // The wait is measured from entering RemoteUpgradeInProgress. After more than 60
            // minutes without a stop request, the status returns to Normal.
            if ((_clock.LocalNow - _lastStateTransitionTime).TotalMinutes > MaximumRemoteInstallWaitTimeMinutes)
            {
                Log.Warn("Waited for {0:N0} minutes for remote install to finish, transitioning back to Normal.", MaximumRemoteInstallWaitTimeMinutes);
                return UpgraderApplicationStatus.Normal;
            }

            // Nothing special to do, wait for ApplicationStatus to be changed
            return null;
        }

        /// <summary>
        /// Called whenever in UpgradeInProgress state. Checks to see if the worker has finished or is still doing work
        /// </summary>
        /// <remarks>
        /// We know we are in UpgradeInProgress state as this is needed before the worker may be run.
        /// </remarks>
        private UpgraderApplicationStatus? State_InProgress()
        {
            var state = _registry.UpgradeStatus;
            switch (state)
            {
                // The worker writes Normal when it succeeds. Any value other than Normal or
                // UpgradeInProgress is adopted as the new state.
                case UpgraderApplicationStatus.Normal:
                    return UpgraderApplicationStatus.UpgradeSuccess;
                case UpgraderApplicationStatus.UpgradeInProgress:
                    break;
                default:
                    return state;
            }
            
            IProcess[] workerProcesses;
            try
            {
                // This strips the extension to get the process name that process lookup expects,
                // which is "UpgradeWorker".
                workerProcesses = _processController.GetProcessesByName(Path.GetFileNameWithoutExtension(Constants.UpgradeWorkerExeName));
                if (workerProcesses.Any())
                {
                    var processes = string.Join(", ",
                        workerProcesses.Select(x => x.ProcessName + " (" + x.Id + ")").ToArray());
                    Log.Debug("Installer processes ({0}) still running", processes);
                    // Each tick on which the worker is seen pushes the timeout start forward, so
                    // the wait below only counts time after the worker was last seen.
                    _lastRunningInstallerTime = _clock.LocalNow;
                    return null;
                }
            }
            catch (InvalidOperationException)
            {
                Log.Warn("Could not check for UpgradeWorker processes due to InvalidOperationException");
            }

            // No processes are running at this point
            var runningSinceTime = _lastRunningInstallerTime > _lastStateTransitionTime ? _lastRunningInstallerTime : _lastStateTransitionTime;
            TimeSpan elapsed = _clock.LocalNow - runningSinceTime;
            double elapsedMinutes = elapsed.TotalMinutes;

            Log.Info("Installer no longer running since {0}, waiting for {1:N1} of {2} minutes", runningSinceTime, elapsedMinutes, PostInstallerWaitMinutes);

            // More than 5 minutes without a worker marks the install as failed in the registry.
            // The next tick's registry read then moves to UpgradeFailed.
            if (elapsedMinutes > PostInstallerWaitMinutes)
            {
                Log.Warn("Installer did not start within {0} minutes, changing UpgradeStatus in registry to UpgradeFailed", PostInstallerWaitMinutes);

                // At this point, the worker process has surely finished so it's safe to write out the state
                _registry.UpgradeStatus = UpgraderApplicationStatus.UpgradeFailed;
            }

            return null;
        }

        private UpgraderApplicationStatus? State_DbInProgress()
        {
            UpgraderApplicationStatus state = _registry.UpgradeStatus;
            switch (state)
            {
                case UpgraderApplicationStatus.Normal:
                    return UpgraderApplicationStatus.UpgradeSuccess;
                case UpgraderApplicationStatus.DbMachineUpgradeInProgress:
                    break;
                default:
                    return state;
            }

            if (ServiceMode == Mode.Server)
            {
                return State_DbInProgress_Server();
            }

            return State_DbInProgress_Client();
        }

        private UpgraderApplicationStatus? State_DbInProgress_Server()
        {
            _dbUpgradeCheckCounter++;
            // The first 4 ticks in DbMachineUpgradeInProgress only wait, which gives the database
            // machine time to start before its status is queried.
            if (_dbUpgradeCheckCounter <= MaxDbUpgradeChecks)
            {
                return null;
            }

            var dbStatus = _peerClientManager.VerifyClientStatus(DatabaseMachineEndpointAddress);
            switch (dbStatus)
            {
                case UpgraderApplicationStatus.Normal:
                    _dbNormalStateCounter++;
                    // Seeing Normal on the database machine fewer than 4 times is tolerated, since
                    // the install may not have begun yet. On the 4th sighting the server gives up
                    // waiting.
                    if (_dbNormalStateCounter < MaxDbNormalStateCount)
                    {
                        return null;
                    }
                    
                    Log.Info("Application status set to Normal as the database server machine is in normal state for too long");
                    _dbUpgradeCheckCounter = 0;
                    _dbNormalStateCounter = 0;
                    return UpgraderApplicationStatus.Normal;

                // An unreachable database machine abandons the wait at once.
                case UpgraderApplicationStatus.Unknown:
                    Log.Info("The database server machine is not reachable");
                    _dbUpgradeCheckCounter = 0;
                    return UpgraderApplicationStatus.Normal;
            }

            return null;
        }

        private UpgraderApplicationStatus? State_DbInProgress_Client()
        {
            if (_communicator == null)
            {
                return null;
            }

            // A non-server machine in DbMachineUpgradeInProgress downloads the POS package itself
            // before installing.
            if (_communicator.DownloadInstallerPackage(SupportedProduct.POS, false))
            {
                ProductToUpgrade = SupportedProduct.POS;
                Log.Info("Application status set to downloading");
                Log.Debug("The patch was successfully downloaded on database server machine");
                return UpgraderApplicationStatus.Downloading;
            }
            
            Log.Info("The server is not available for the patch to be downloaded");
            return UpgraderApplicationStatus.Normal;
        }

        private UpgraderApplicationStatus? State_Normal()
        {
            // The kill thread is stopped on every Normal tick, so killing left running after any
            // earlier state always ends.
            _processKiller.Stop(); // Always stop, stops in wrong state most of the time.
                
            VerifyServerAlive();

            bool isDbServer;
            // Database location and credentials are rechecked on every tick, so a change of
            // database host is picked up.
            VerifyDatabaseConnection(out isDbServer);
            IsCurrentMachineDatabaseServer = isDbServer;

            // check the connection to the DB and fetch the number of terminals.
            if (ServiceMode == Mode.Server)
            {
                _notifierClientManager.SendTerminalCount(_peerClientManager.ClientCount);
            }

            // The registry is written only when it differs, which avoids repeated registry writes
            // on every tick.
            if (_registry.UpgradeStatus != UpgraderApplicationStatus.Normal
                || _registry.UpgradeProgress != InstallProgressStatus.Normal)
            {
                _registry.UpgradeStatus = UpgraderApplicationStatus.Normal;
                _registry.UpgradeProgress = InstallProgressStatus.Normal;
            }

            // See if there's an upgrade ready to be applied
            SupportedProduct? productToUpgrade = HasPendingUpgrade();
            if (productToUpgrade != null)
            {
                Log.Info("Pending upgrade found for {0} and ready to execute", productToUpgrade);
                if (InitiateUpgrade(productToUpgrade.Value))
                {
                    // After a successful InitiateUpgrade, ApplicationStatus is already
                    // UpgradeInitiated. Returning it makes TimerBody persist it.
                    return ApplicationStatus;
                }
            }
            else
            {                
                if (ServiceMode == Mode.Server && _configSettings.NeverCheckUpgrade)
                {
                    // When update checks are disabled on the server, the update check and the
                    // legacy cleanup are both skipped.
                    return null;
                }

                CheckForUpdates(false);
            }

            RemoveLegacyInstallations();

            return null;
        }

        /// <summary>
        /// Tries to identify legacy installations and run the uninstaller.
        /// </summary>
        private void RemoveLegacyInstallations()
        {
            // Legacy cleanup runs at most once per day. The timestamp is set before the search, so
            // a failure does not cause a retry every tick.
            if (_lastLegacyCleanupUtcTime.AddDays(1) >= _clock.UtcNow)
            {
                return;
            }

            using (Log.DebugScoped("Looking for legacy OLP installations"))
            {
                _lastLegacyCleanupUtcTime = _clock.UtcNow;
                List<string> installations = _registry.FindLegacyInstallations();
                const SupportedProduct ProductToKill = SupportedProduct.UpgradeService;
                if (installations.Count == 0)
                {
                    return;
                }

                // The tray utility's processes are kept closed while the legacy uninstall runs.
                // The finally block stops the killer and restarts them even if the uninstall
                // throws.
                _processKiller.Start(_productManager.GetProvider(ProductToKill).ProductRelatedExes, ServiceMode, true);

                try
                {
                    LegacyCleanupUtil.RemoveLegacyInstallations(
                        _environment,
                        _processController,
                        _registry,
                        _sessionInfoProvider,
                        _disk);
                }
                finally
                {
                    _processKiller.Stop();
                    _processKiller.RestartProcesses();
                }
            }
        }

        /// <summary>
        /// Fetch new configuration from HoS database, or from the Upgrade Server as necessary.
        /// </summary>
        /// <remarks>
        /// If this service is running as a server, this function will refresh its calculations of HoS machine URL (when
        /// using HoS-controlled update profiles). Necessary when the site roles are swapping betweens start operating
        /// hrs.
        /// If this service is running as a client, this function will refresh the config file it uses from the server,
        /// which are used to calculate the download/install start times and see if it should install locally.
        /// </remarks>
        private void RefreshConfiguration()
        {
            if (ServiceMode == Mode.Client)
            {
                RefreshClientConfiguration();
            }
            else if (ServiceMode == Mode.Server && _isHosControlledSite)
            {
                RefreshHosServerConfiguration();
            }
        }

        private void RefreshClientConfiguration()
        {
            // The client refetches only when the server's configuration timestamp is newer than
            // the last read. The server bumps that timestamp whenever it changes settings.
            if (_configSettings.LastConfigurationsReadDateTime >= _olpSystemSettings.ConfigurationFileUpdatedDateTime)
            {
                return; // Already read the latest configuration file from the server.
            }

            using (Log.DebugScoped("RefreshClientConfig"))
            {
                try
                {
                    var serverConfig = GetLatestServerConfig();
                    if (serverConfig == null)
                    {
                        Log.Warn("Null config received from server");
                        return;
                    }

                    _configSettings.CopySettings(serverConfig);
                    // The read time is recorded only after a successful copy, so a failed fetch is
                    // retried on the next tick.
                    _configSettings.LastConfigurationsReadDateTime = _clock.LocalNow;
                    Log.Info("Latest configuration file has been fetched from the server terminal");
                }
                catch (Exception ex)
                {
                    Log.Error("Exception Occurred while reading the configuration file: {0}", ex);
                }
            }
        }
        
        private IReadOnlyOlpConfig GetLatestServerConfig()
        {
            var origin = _upgradeClient.GetConfigurationFile();
            if (origin == null)
            {
                return null;
            }

            try
            {
                var source = new InMemoryOlpConfigSource(origin);

                // Read latest config from DB and update values in the config file
                var initialiser = new OlpConfigInitialiser(_clock);
                var provider = new OlpConfigProvider(source, initialiser);
                return new OlpConfig(provider, _clock);
            }
            catch (Exception ex)
            {
                Log.Error("Error parsing config from server: {0}", ex.Message);
                return null;
            }
        }

        private void RefreshHosServerConfiguration()
        {
            if (_communicator == null)
            {
                return;
            }

            using (Log.DebugScoped("RefreshHosServerConfig"))
            {
                var lastCheckTime = _configSettings.LastUpdateCheckTimestamp;
                // The enterprise configuration is refreshed only when the last update check is
                // more than one day old. Without a recorded check, nothing is refreshed.
                if (lastCheckTime == null || lastCheckTime.Value.AddDays(1) >= _clock.LocalNow)
                {
                    return;
                }

                var communicator = (ServerCommunicator)_communicator;
                communicator.RefreshEnterpriseConfiguration();
            }
        }

        /// <summary>
        /// Checks to see if any matching and compatible upgrades are available, and are correctly downloaded
        /// </summary>
        /// <returns>If a pending upgrade was available, the product to be upgraded. Otherwise, null</returns>
        private SupportedProduct? HasPendingUpgrade()
        {
            if (_communicator == null)
            {
                return null;
            }

            foreach (SupportedProduct product in _productManager.InstalledProducts)
            {
                var provider = _productManager.GetProvider(product);
                if (_communicator.HasPendingUpgrade(product, provider.InstalledVersion) && CanUpgrade(product))
                {
                    // POS on a server that does not host the database is diverted to the database
                    // machine first. The loop stops either way, so no other product is returned on
                    // this tick.
                    if (product == SupportedProduct.POS
                        && ServiceMode == Mode.Server
                        && !IsCurrentMachineDatabaseServer
                        && !IsDatabaseMachineUpgraded)
                    {
                        if (!TryInstallOnDatabaseMachine(SupportedProduct.POS))
                        {
                            break;
                        }

                        Log.Info("Database machine upgrade in progress");
                        break;
                    }

                    return product;
                }
            }

            return null;
        }

        private bool CanUpgrade(SupportedProduct productToUpgrade)
        {
            if (_communicator == null)
            {
                return false;
            }

            var provider = _productManager.GetProvider(productToUpgrade);

            // There is at most one install attempt per product per day. For example, an attempt at
            // 09:00 blocks the next until after 09:00 the following day.
            if (_configSettings[productToUpgrade].LastInstallAttemptTime > _clock.LocalNow.AddDays(-1))
            {
                Log.Debug(
                    "CanUpgrade {0} - false: LastInstallAttemptTime was too soon ({1})", productToUpgrade,
                    _configSettings[productToUpgrade].LastInstallAttemptTime);
                return false;
            }

            if (provider.AlwaysAutoInstall)
            {
                Log.Debug("CanUpgrade {0} - true: Product always auto-installs", productToUpgrade);
                return true;
            }

            if (ServiceMode == Mode.Client)
            {
                Log.Debug(
                    "CanUpgrade {0} - true: Upgrade service is running as client, so will always install as soon as a patch is downloaded",
                    productToUpgrade);
                return true;
            }

            var configPackage = _configSettings[productToUpgrade].Downloaded;

            // Check the site-wide upgrade flag against the mandatory sunset time. If the patch is mandatory and the
            // sunset time has past then the patch will be installed.
            if (configPackage.PatchStatus == PatchStatusCode.Mandatory && configPackage.SunsetDateTime != null
                && _clock.LocalNow > configPackage.SunsetDateTime)
            {
                DateTime installTime = configPackage.SunsetDateTime.Value;

                if (_isHosControlledSite && _configSettings.AutoInstall)
                {
                    installTime = _configSettings.NextInstallStartTime;
                }

                bool readyToInstall = _clock.LocalNow > installTime;
                Log.Debug("CanUpgrade {0} - {1}: Patch is mandatory, install time {2}", productToUpgrade, readyToInstall, installTime);
                return readyToInstall;
            }
            
            if (_configSettings.AutoInstall)
            {
                // With auto-install, the install only proceeds once the next install start time
                // has passed.
                if (_clock.LocalNow <= _configSettings.NextInstallStartTime)
                {
                    Log.Debug(
                        "CanUpgrade {0} - false: Auto install, but install time {1} not reached", productToUpgrade,
                        _configSettings.NextInstallStartTime);
                    return false;
                }

                // The configuration is refreshed just before installing, so a deferral set on HoS
                // can still take effect.
                if (_isHosControlledSite)
                {
                    // Refresh config profiles now, give some chance to defer upgrade if in HoS mode
                    var communicator = (ServerCommunicator)_communicator;
                    communicator.RefreshEnterpriseConfiguration();
                }

                Log.Debug(
                    "CanUpgrade {0} - true: Auto install and install time {1} reached", productToUpgrade,
                    _configSettings.NextInstallStartTime);
                return true;
            }

            Log.Debug("CanUpgrade {0} - false: Site not set to auto-install", productToUpgrade);

            // Without auto-install, users are prompted through the tray once the install window
            // has passed, and no install starts.
            if (_clock.LocalNow > _configSettings.NextInstallStartTime)
            {
                _notifierClientManager.ShowTrayPopupMessage(NotificationMessageCode.InstallAvailable, ServiceMode, SupportedProduct.POS);
            }

            return false;
        }

        private bool PrepareUpgrade(SupportedProduct productToUpgrade)
        {
            using (var prepareScope = Log.LogicalOp("OLP: Prepare Upgrade"))
            {
                // An unknown or uninstalled product is a caller error, not a condition to retry,
                // so it throws.
                if (productToUpgrade == SupportedProduct.SENTINEL || !_productManager.InstalledProducts.Contains(productToUpgrade))
                {
                    throw new ArgumentOutOfRangeException(
                        "threadParam",
                        String.Format("Unexpected product \"{0}\" given to ExecuteUpgrade worker thread", productToUpgrade));
                }

                // reads the upgrade package name as well from the registry.
                var packageFileName = _configSettings[productToUpgrade].Downloaded.PackageFileName;
                var upgradeParameters = _configSettings[productToUpgrade].Downloaded.CommandLineArgs;
                Log.Debug("Updated package file: {0} {1}", packageFileName, upgradeParameters);
                if (String.IsNullOrEmpty(packageFileName))
                {
                    Log.Info("Package file name not specified, upgrade can't be continued");
                    _configSettings.ServiceStatus = UpgraderApplicationStatus.Normal;
                    return false;
                }

                // The killer threads on the terminals are started before installing, so POS is
                // closed everywhere before the package runs.
                if (ServiceMode == Mode.Server)
                {
                    _peerClientManager.BroadCast_StartKillerThread(DatabaseMachineEndpointAddress, productToUpgrade);
                }
                else if (ServiceMode == Mode.Client && IsCurrentMachineDatabaseServer)
                {
                    _upgradeClient.BeginBroadcastStartKillerThread(productToUpgrade);
                }

                // UpgradeInProgress is written to the registry before the worker starts. The worker
                // changes it to report its result, and State_InProgress reads it back.
                _registry.UpgradeStatus = UpgraderApplicationStatus.UpgradeInProgress;
                _configSettings.ServiceStatus = UpgraderApplicationStatus.UpgradeInProgress;
                
                // There may be OLP installation directory in the temp extracted directory
                // also specially in the case where earlier upgrade was in progress and terminated abnormaly.
                // then right folder can't be deleted
                Log.Debug("Cleaning up any previously extracted installers");

                FileManager.DeleteTempExtractedFolder(_disk);
                
                return true;
            }
        }

        private bool ExecuteUpgradeWithWorker(SupportedProduct productToUpgrade)
        {
            if (!_upgradeWorkerSetup.SetupWorker())
            {
                // A failure to set up or invoke the worker is recorded as a failed install in the
                // registry, matching what the worker would write.
                _registry.UpgradeStatus = UpgraderApplicationStatus.UpgradeFailed;
                _registry.UpgradeProgress = InstallProgressStatus.Normal;
                Log.Error("Could not setup upgrade worker!");
                return false;
            }

            // Send start command to worker
            if (!_upgradeWorkerSetup.InvokeWorker(productToUpgrade, ServiceMode))
            {
                _registry.UpgradeStatus = UpgraderApplicationStatus.UpgradeFailed;
                _registry.UpgradeProgress = InstallProgressStatus.Normal;
                Log.Error("Could not start upgrade worker for {0}", productToUpgrade);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function triggers the re-discovery of the server, once the configured frequency has reached.
        /// </summary>
        private void VerifyServerAlive()
        {
            if (ServiceMode == Mode.Server)
            {
                // Hosts lost on the server are rebuilt, and the heartbeat is then refreshed for
                // clients to read.
                if (_communicator == null || _notifierHost == null || _peerHost == null)
                {
                    RebuildCommunicatorAndHost(ServiceMode, IsCurrentMachineDatabaseServer);
                }

                // update the registry. The client OLP will read from the registry.
                UpdateServerHeartbeatTime();
            }
            else
            {
                if (ServiceMode != Mode.Server)
                {
                    _upgradeClient.RegisterClientTerminal(_environment.LocalMachineIpAddress);
                }
                
                // this code doesn't do anything, until PCI has written the credentials
                // to the DOTNET Users profile. - i.e. Everything returns true.
                // once available, the member variables get updated corresponding to the given profile.
                string serverHeartBeatTimeRegistry = _olpSystemSettings.ServerHeartbeatTime;

                var foundNotTimedOut = false;
                if (!string.IsNullOrEmpty(serverHeartBeatTimeRegistry))
                {
                    // An unparsable heartbeat leaves the default DateTime value, which counts as
                    // timed out and triggers rediscovery.
                    DateTime.TryParse(serverHeartBeatTimeRegistry, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime lastHeartBeat);
                    var serverRediscoveryPeriodDays = _configSettings.ServerRediscoveryPeriodDays;
                    // The server counts as alive while the last heartbeat plus the rediscovery
                    // period is still in the future. For example, a heartbeat 2 days ago with a
                    // period of 3 days is not timed out.
                    foundNotTimedOut = lastHeartBeat.AddDays(serverRediscoveryPeriodDays) > _clock.LocalNow;
                }

                if (foundNotTimedOut)
                {
                    return;
                }

                // A client that finds no live server may promote itself to server, if discovery
                // through the registry allows it.
                if (!_serviceModeDiscovery.TryFindServerFromRegistry(rediscovery: true))
                {
                    return;
                }

                ServiceMode = Mode.Server;
                Log.Info("Service running mode switched to Server");
                RebuildCommunicatorAndHost(ServiceMode, IsCurrentMachineDatabaseServer);
                // After promotion to server, the tray notifier on this machine is stopped.
                _notifierClientManager.StopTrayNotifierApplication();
            }
        }

        /// <summary>
        /// Updates the server clock time to OLPSystemSettings.
        /// </summary>
        private void UpdateServerHeartbeatTime()
        {
            // The heartbeat is written with the invariant culture, so the client's invariant
            // TryParse can read it back.
            _olpSystemSettings.ServerHeartbeatTime = _clock.LocalNow.ToString(CultureInfo.InvariantCulture);
            _olpSystemSettings.UpgradeMasterMachineName = _environment.LocalMachineName;
        }

        /// <summary>
        /// Gets the patch details id of the completed upgrade, whether it be client or server.
        /// </summary>
        /// <returns>The patch details id of the completed upgrade.</returns>
        private int GetCompletedPatchDetailsId()
        {
            // Pull the information from what has been downloaded server/client
            var patchDetailsId = _configSettings[ProductToUpgrade].Downloaded.PatchDetailsId;
            // if Downloaded.PatchDetails are null, then we're dealing with a client.
            // So pull the information from the client config instead.
            if (patchDetailsId == 0)
            {
                Log.Warn("Downloaded patch for {0} was not available, pulling completed patch id from client config instead", ProductToUpgrade);
                patchDetailsId = _configSettings[ProductToUpgrade].Client.PatchDetailsId;
            }

            return patchDetailsId;
        }

        private void ArchiveInstaller()
        {
            using (Log.DebugScoped("ArchiveInstaller"))
            {
                var patch = _configSettings[ProductToUpgrade].Downloaded;
                if (String.IsNullOrEmpty(patch.PackageFileName))
                {
                    return;
                }

                if (FileManager.ArchiveInstaller(_disk, patch.PackageFileName))
                {
                    _archiveCleaner.RecordInstallAndPurgeOldInstallers(patch.PatchType, patch.PackageFileName, patch.PatchDetailsId, ProductToUpgrade);
                }
            }
        }

        /// <summary>
        /// Determines the id of the fully installed patch, by reading it from the configuration file.
        /// If the id is not found, i.e. 0, or -1, it sends a warning and doesn't send the status report.
        /// Reports upgrade status to OLS - either directly or via OLP server.
        /// </summary>
        private void ReportOwnCompletion()
        {
            var patchDetailsId = GetCompletedPatchDetailsId();
            // Only positive patch ids are reported. 0 means no patch details were found for the
            // product.
            if (patchDetailsId > 0)
            {
                var installerErrorInfo = FileManager.GetInstallerErrorLogDetails(_disk);
                var databaseErrorInfo = FileManager.GetDatabaseErrorLogDetails(_disk);
                var isServer = ServiceMode == Mode.Server;
                ReportUpgradeStatus(ApplicationStatus, installerErrorInfo, databaseErrorInfo, patchDetailsId, isServer, _databaseHelper.TerminalName);
            }
            else
            {
                Log.Warn("Upgrade Status not reported to Contoso server, as no patch details were found.");
            }
        }

        /// <summary>
        /// Moves the downloaded patch details over to the client.
        /// Once a new patch has been installed, this must be called to synchronise the patch details.
        /// </summary>
        private void SetPatchDetailsForClient()
        {
            var product = ProductToUpgrade;
            IOlpConfigProduct config = _configSettings[product];
            IOlpConfigPackage downloaded = config.Downloaded;

            // Patch details are promoted for terminals only on the server, which is the machine
            // clients copy their configuration from.
            if (ServiceMode != Mode.Server)
            {
                return;
            }

            // Always refresh setting if in HoS mode to leave chance to re-evaluate before restart.
            if (_isHosControlledSite)
            {
                var communicator = (ServerCommunicator)_communicator;
                communicator.RefreshEnterpriseConfiguration();
            }

            if (downloaded.ProductVersion == null || !downloaded.ProductVersion.IsValid())
            {
                Log.Warn("Tried to set patch details for client, but there are no downloaded patch details");
                return;
            }

            // Rollout is switched off while Client is overwritten, and re-enabled below only when
            // terminal rollout applies.
            config.IsRolloutActive = false;

            config.Client.CopyFrom(downloaded);
            // Downloaded is cleared after the copy, so the same patch is not treated as pending
            // again.
            config.Downloaded.Clear();

            Log.Debug("Moved the downloaded patch details to be available to client terminals.");

            // NB: in a practical sense IsRolloutActive and TerminalRollout should be the exact same thing. This code
            // preserves the old behaviour, in which two settings existed even though one would do, just in case.
            if (_configSettings.TerminalRollout || product == SupportedProduct.UpgradeService)
            {
                // The completion report timer starts only when there are terminals whose results
                // need to be collected.
                if (_databaseHelper.TotalClientTerminals > 0)
                {
                    StartReportUpgradeStatusTimer();
                }
                
                config.IsRolloutActive = true;
                Log.Debug("Rolling out automatically");
            }
        }

        private void ReportUpgradeStatusTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The status contract is created during mode initialisation. A timer firing earlier
            // has nothing to report.
            if (_upgradeStatus == null)
            {
                return;
            }

            using (Log.LogicalOp(
                "OLP: Report Upgrade Status {0} = {1}", _upgradeStatus.PatchDetailsId,
                _upgradeStatus.IsInstallationSuccessful))
            {
                // A terminal failure is reported on the first timer tick. The contract is replaced
                // only after the report succeeds, so a failed send is kept.
                if (!_upgradeStatus.IsInstallationSuccessful
                    && !string.IsNullOrEmpty(_upgradeStatus.TerminalInstallerErrorText))
                {
                    Log.Error("Installation on client terminal has failed.");
                    if (ReportToIxdevia(_upgradeStatus))
                    {
                        _upgradeStatus = new UpgradeStatusContract();
                    }

                    return;
                }

                // Once the number of successful terminals reaches the number of connected peers,
                // the combined success is reported and the count starts again from 0.
                if (_installationSuccessClientTerminalsCount >= _peerClientManager.ClientCount)
                {
                    _installationSuccessClientTerminalsCount = 0;

                    _reportUpgradeStatusTimer.Enabled = false;
                    Log.Info("Report Upgrade Status Timer has been stopped.");

                    if (ReportToIxdevia(_upgradeStatus))
                    {
                        _upgradeStatus.IsServer = true;
                    }

                    Log.Info("All terminals are successfully upgraded.");

                    return;
                }

                // A failure that is still unreported after one day since the timer started is sent
                // again.
                if (_clock.LocalNow > _reportTimerStartTime.AddDays(1))
                {
                    if (!_upgradeStatus.IsInstallationSuccessful && ReportToIxdevia(_upgradeStatus))
                    {
                        _upgradeStatus = new UpgradeStatusContract();
                    }
                }
            }
        }

        private bool ReportToIxdevia(UpgradeStatusContract upgradeStatus)
        {
            // Only the server can reach the online service. On a client this returns false without
            // trying.
            var communicator = _communicator as ServerCommunicator;
            if (communicator == null)
            {
                return false;
            }

            const int RetryCount = 5;
            // The report is tried up to 5 times, 2 s apart, so the worst case blocks the caller
            // for about 10 s.
            for (var i = 0; i < RetryCount; i++)
            {
                bool isReported = communicator.ReportToIxdevia(upgradeStatus);
                Log.Info(
                    "{0} upgrade status {1} for Patch Id {2} to the Contoso server",
                    isReported ? "Reported" : "Could not report",
                    upgradeStatus.IsInstallationSuccessful,
                    upgradeStatus.PatchDetailsId);
                if (isReported)
                {
                    return true;
                }

                _clock.Sleep(2000);
            }

            Log.Error("Could not report upgrade status to Contoso server!");
            return false;
        }

        private void ReportDbMachineUnreachable(SupportedProduct productToUpgrade)
        {
            Log.Warn("Could not begin install on database machine as the upgrade service is not reachable");
            var patchDetailsId = _configSettings[productToUpgrade].Downloaded.PatchDetailsId;
            if (patchDetailsId == 0)
            {
                Log.Error("Could not report to Contoso Server : Patch details not found");
                // Set here too, so InitiateUpgrade does not ask the database machine again.
                IsDatabaseMachineReachable = false;
                return;
            }

            var upgradeStatus = new UpgradeStatusContract
            {
                PatchDetailsId = patchDetailsId,
                IsInstallationSuccessful = false,
                ServerInstallerErrorText = "The Contoso Online Upgrader on the database hosted machine is not reachable. Please install or restart the services.",
                LastErrorUtcDateTime = _clock.UtcNow,
                InstallationDateTime = _clock.UtcNow,
                IsServer = true
            };

            if (ReportToIxdevia(upgradeStatus))
            {
                _upgradeStatus = new UpgradeStatusContract();
            }

            // These flags are updated whether or not the report got through.
            IsDatabaseMachineUpgradeInProgress = false;
            IsDatabaseMachineReachable = false;
        }

        /// <summary>
        /// Determines whether the product can be installed on the database server machine that is running Upgrade
        /// Service, and tries to install if possible.
        /// </summary>
        /// <param name="productToUpgrade">The product to be upgraded.</param>
        /// <returns>True if POS can be installed on the database server machine otherwise false.</returns>
        /// <remarks>
        /// <para>
        /// There may be an opportunity to distribute upgrades to multiple site servers if there are more than 1 HoS
        /// machine configured, so this design leaves that possible in the future.
        /// </para>
        /// <para>
        /// If the upgrade is locked out on the grounds of limiting downtime, the server and all dependent terminals
        /// will install POS in one go.
        /// </para>
        /// </remarks>
        private bool TryInstallOnDatabaseMachine(SupportedProduct productToUpgrade)
        {
            if (ServiceMode != Mode.Server)
            {
                Log.Error("Tried to ask DB machine to install, but this machine is not the server");
                return false;
            }

            var status = _peerClientManager.VerifyClientStatus(DatabaseMachineEndpointAddress);

            // If the database machine cannot be reached, the failure is reported and the server
            // upgrades itself anyway. The method still returns false.
            if (status == UpgraderApplicationStatus.Unknown)
            {
                ReportDbMachineUnreachable(productToUpgrade);

                Log.Debug("Initiating upgrade on OLP server now");
                InitiateUpgrade(productToUpgrade);
                return false;
            }

            if (!CheckPatchNotWithdrawn(productToUpgrade, UpgradePackageVersionType.DownloadedVersion))
            {
                return false;
            }

            IOlpConfigPackage downloaded = _configSettings[productToUpgrade].Downloaded;
            // The database machine is only asked to install when a valid downloaded patch exists
            // to hand over.
            if (!downloaded.ProductVersion.IsValid())
            {
                Log.Warn("Not upgrading on server as no patch is downloaded");
                return false;
            }

            var newPatchDetails = new NewPatchDetails
            {
                UpgradeAvailable = true,
                Product = productToUpgrade,
                PatchStatus = PatchStatusCode.Mandatory,
                PatchDetailsId = downloaded.PatchDetailsId,
                AvailableVersion = downloaded.ProductVersion,
                PatchType = downloaded.PatchType,
                PackageFileName = downloaded.PackageFileName,
                CommandlineArgs = downloaded.CommandLineArgs,
                FileChecksumValue = downloaded.FileChecksum,
                ReleaseNotesLink = string.Empty
            };
            
            bool userInitiated;
            try
            {
                Log.Info("Trying to start installation on the database machine");
                status = _peerClientManager.StartInstallOnDatabaseTerminal(
                    DatabaseMachineEndpointAddress, productToUpgrade, newPatchDetails, out userInitiated);

                switch (status)
                {
                    case UpgraderApplicationStatus.UpgradeInitiated:
                    case UpgraderApplicationStatus.UpgradeInProgress:
                    case UpgraderApplicationStatus.DbMachineUpgradeInProgress:
                        // The kill threads start only once the database machine confirms that it
                        // is actually installing.
                        if (_peerClientManager.VerifyClientStatus(DatabaseMachineEndpointAddress) == UpgraderApplicationStatus.UpgradeInProgress)
                        {
                            _peerClientManager.BroadCast_StartKillerThread(
                                DatabaseMachineEndpointAddress, productToUpgrade);
                            _processKiller.Start(_productManager.GetProvider(productToUpgrade).ProductRelatedExes, ServiceMode, true);
                            Log.Info("Starting killer thread on OLP server");
                        }

                        ApplicationStatus = UpgraderApplicationStatus.DbMachineUpgradeInProgress;
                        _configSettings.ServiceStatus = ApplicationStatus;
                        _registry.UpgradeStatus = ApplicationStatus;
                        
                        IsDatabaseMachineUpgradeInProgress = true;
                        Log.Info("The database machine upgrade is in progress");
                        return true;

                    case UpgraderApplicationStatus.UpgradeSuccess:
                        IsDatabaseMachineUpgraded = true;
                        ApplicationStatus = UpgraderApplicationStatus.Normal;
                        _configSettings.ServiceStatus = ApplicationStatus;
                        
                        // A database machine that was already upgraded by a user reports for
                        // itself, so success is reported here only for an automatic upgrade.
                        if (!userInitiated)
                        {
                            var upgradeStatus = new UpgradeStatusContract
                            {
                                PatchDetailsId = downloaded.PatchDetailsId,
                                IsInstallationSuccessful = true,
                                LastErrorUtcDateTime = _clock.UtcNow,
                                InstallationDateTime = _clock.UtcNow,
                                IsServer = true
                            };

                            Log.Info("Reporting success to Contoso web server as the database machine has been upgraded successfully");
                        
                            if (ReportToIxdevia(upgradeStatus))
                            {
                                _upgradeStatus = new UpgradeStatusContract();
                            }
                        }

                        Log.Info("The database machine is already at the latest version. Beginning installation on OLP server");
                        IsDatabaseMachineUpgradeInProgress = false;
                        // The database machine is already up to date, so the server proceeds with
                        // its own install.
                        InitiateUpgrade(productToUpgrade);
                        return true;

                    default:
                        IsDatabaseMachineUpgradeInProgress = false;
                        Log.Warn("The database server machine upgrade could not begin");
                        return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to start installation on Database server: {0}", ex);
            }
            
            return false;
        }

        public void Dispose()
        {
            Log.Info("Upgrader Core stop signal received");
            using (Log.LogicalOp("OLP: Stopping UpgradeService"))
            {
                _processKiller.Stop();
                // The timer thread is joined before the hosts are closed, so no tick can use a
                // host that is being closed.
                StopTimer();
                _reportUpgradeStatusTimer.Dispose();

                if (_notifierHost != null && _notifierHost.State == CommunicationState.Opened)
                {
                    Log.Debug("Close WCF service for Notifiers");
                    _notifierHost.Close();
                }

                if (_peerHost != null && _peerHost.State == CommunicationState.Opened)
                {
                    Log.Debug("Close WCF service for Peers");
                    _peerHost.Close();
                }

                _notifierHost = null;
                _peerHost = null;
                Log.Debug("Disposing download manager");
                _downloadManager.Dispose();
            }
        }

        private void StopTimer()
        {
            var timer = _timerThread;
            if (timer == null)
            {
                return;
            }

            Log.Debug("Stopping timer thread");
            _timerStopEvent.Set();

            // Joining from the timer thread itself would deadlock, for example when Dispose runs
            // through RequestStop, so the join is skipped there.
            if (timer != OlpThread.CurrentThread)
            {
                timer.Join();
                Log.Debug("Timer thread stopped");
            }
            else
            {
                Log.Debug("StopTimer called on timer thread - returning without wait");
            }

            _timerThread = null;
        }
    }
}
