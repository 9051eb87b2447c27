/*
 * Runs the tray notifier. It forwards upgrade-service callbacks to the notification manager and
 * reads and writes config through the service communicator. The constructor starts a background
 * worker that keeps trying to register the callback channel for five minutes, a deadline that is
 * pushed back while the registry reports an upgrade in progress. Once a mode is known, a timer
 * polls on thread-pool threads. SlowUpdate queries the service after a state change or after 3 s,
 * and TrackUpgradeProgress reads the registry progress and sets the next interval: 200 ms while an
 * upgrade runs, 3000 ms otherwise. Exiting, guarded against repeats, stops the timer, closes the
 * window on its own thread, hides the menu and ends the process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using VersionExtensions = Ixdevia.Enterprise.OnlinePatch.VersionExtensions;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    /// <summary> Encapsulates application logic of the notifier. </summary>
    public class Notification : INotifierState, IDisposable
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("NotifierApplication.Notification", "Notification");
        /// <summary>
        /// Version 0.0, used as the target version when no product is known.
        /// </summary>
        private static readonly Version NullVersion = new Version();
        private static readonly SupportedProduct[] ProductsToPrompt = { SupportedProduct.POS };
        /// <summary>
        /// This is the interval while an upgrade is in progress, and for the next tick after
        /// StateUpdated.
        /// </summary>
        private const int FastRefreshIntervalMilliseconds = 200;
        /// <summary>
        /// This is the idle interval, and also the longest gap between service queries: SlowUpdate
        /// runs once more than 3000 ms have passed since the last one.
        /// </summary>
        private const int SlowRefreshIntervalMilliseconds = 3000;

        private readonly IOlpSystemSettings _olpSystemSettings;

        private readonly IServiceCommunicator _communicator;
        private readonly IEmployeePinStorage _pinStorage;
        private readonly ITerminalStorage _terminalStorage;
        private readonly Abstraction.IOlpRegistry _registry;
        private readonly Config.ConfigHelper _config;

        private readonly NotificationManager _notificationManager;
        private readonly NotifierContextMenu _contextMenu;
        private readonly System.Timers.Timer _refreshTimer;

        private FrmUpdateManager _updateManager;

        /// <summary>
        /// This holds the last progress code shown. It starts as Unknown, so the first different
        /// registry code gets displayed.
        /// </summary>
        private InstallProgressStatus _progressCode = InstallProgressStatus.Unknown;
        private UpgraderApplicationStatus _applicationStatus;
        /// <summary>
        /// StateUpdated sets this, and the timer compares it with the time of its last SlowUpdate
        /// to decide whether to query the service early.
        /// </summary>
        private DateTime _lastStateUpdateUtc;
        private Version _targetVersion = NullVersion;
        /// <summary>
        /// Set on the first exit request, so later requests, from the menu or the service Shutdown
        /// callback, are ignored.
        /// </summary>
        private bool _isExitInitiated;

        #region Exposed state
            #region Service properties
        public UpgraderApplicationStatus ApplicationStatus
        {
            get
            {
                return _applicationStatus;
            }

            private set
            {
                // Only a real change calls StateUpdated, so repeated equal assignments do not keep
                // the timer fast.
                if (_applicationStatus != value)
                {
                    _applicationStatus = value;
                    StateUpdated();
                }
            }
        }

        public long DownloadedBytes { get; private set; }
        public long TotalBytes { get; private set; }
        public int ConnectedClients { get; private set; }

        public Config.IOlpConfig Config { get { return _config; } }
        public Config.IReadOnlyOlpConfig ReadOnlyConfig { get { return _config; } }

        public SupportedProduct ProductToUpgrade { get; private set; }

        public string CurrentUpgradeProgress { get; private set;}

        public Mode ServerMode { get; private set; }

        private void StateUpdated()
        {
            // This is bound to the StatusChanged callback and also called by the ApplicationStatus
            // setter. Stamping the time makes the next tick run SlowUpdate, and the 200 ms
            // interval brings that tick forward; the tick handler then resets the interval.
            _lastStateUpdateUtc = DateTime.UtcNow;
            _refreshTimer.Interval = FastRefreshIntervalMilliseconds;
        }
            #endregion
        #endregion

        public Notification(IOlpSystemSettings olpSystemSettings, UpgradeServiceCallback callback, IServiceCommunicator communicator,
            Abstraction.IOlpRegistry registry, IEmployeePinStorage employeePinStorage, ITerminalStorage terminalStorage)
        {
            if (olpSystemSettings == null) 
                throw new ArgumentNullException("OlpSystemSettings");
            if (callback == null) throw new ArgumentNullException("callback");
            if (communicator == null) throw new ArgumentNullException("communicator");
            if (registry == null) throw new ArgumentNullException("registry");
            if (employeePinStorage == null)
                throw new ArgumentNullException("employeePinStorage");
            if (terminalStorage == null)
                throw new ArgumentNullException("terminalStorage");

            // This stays Unknown until the registration worker completes.
            ServerMode = Mode.Unknown;
            _pinStorage = employeePinStorage;
            _terminalStorage = terminalStorage;
            _notificationManager = new NotificationManager(this, registry);
            _contextMenu = new NotifierContextMenu(this);
            // An empty message makes the exit skip the message box.
            _contextMenu.Exit += (sender, args) => ExitNotifierApplication("");
            _olpSystemSettings = olpSystemSettings;
            _communicator = communicator;
            _registry = registry;

            callback.ShowPopup += (message, mode, product) => _notificationManager.Show(message, product);
            callback.UpgradeInitiated += (mode, product, kickoffUtcTime) => _notificationManager.ShowUpgradeInitiated(product, kickoffUtcTime);
            callback.Shutdown += () => ExitNotifierApplication(string.Empty);
            // StatusChanged only flags the state as updated; the next SlowUpdate fetches the
            // actual status.
            callback.StatusChanged += StateUpdated;
            // The client count is stored directly and does not call StateUpdated.
            callback.TerminalConnected += count => ConnectedClients = count;
            callback.RemoteUpgradeStarted += product => _notificationManager.ShowRemoteUpgrade(product);
            callback.RemoteUpgradeStopped += () => _notificationManager.CloseRemoteUpgrade();

            _config = new Config.ConfigHelper(_communicator.GetConfigurationValue, _communicator.SetConfigurationValue);

            // The form is created here but not shown; ShowMainForm displays it.
            _updateManager = new FrmUpdateManager(this, _olpSystemSettings, _communicator, registry, terminalStorage, _pinStorage);

            // These locals are captured by the tick handler and persist across ticks. MinValue
            // makes the very first tick run SlowUpdate.
            var lastSlowUpdateUtc = DateTime.MinValue;
            int inProgress = 0;
            // System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can overlap when
            // one runs long.
            _refreshTimer = new System.Timers.Timer{ Interval = FastRefreshIntervalMilliseconds };
            _refreshTimer.Elapsed += (sender, e) =>
            {
                // This ensure the timer won't reenter if the first call has not yet finished
                if (Interlocked.CompareExchange(ref inProgress, 1, 0) == 1)
                    return;

                try
                {
                    // For example, a StatusChanged callback stamped 0.5 s after the last slow
                    // update makes stateUpdated true and triggers SlowUpdate on this tick. With no
                    // callbacks, SlowUpdate waits until more than 3000 ms have passed.
                    bool stateUpdated = _lastStateUpdateUtc > lastSlowUpdateUtc;
                    bool itsBeenLongEnough = (DateTime.UtcNow - lastSlowUpdateUtc).TotalMilliseconds > SlowRefreshIntervalMilliseconds;
                    if (stateUpdated || itsBeenLongEnough)
                    {
                        SlowUpdate();
                        lastSlowUpdateUtc = DateTime.UtcNow;
                    }

                    // progress is updated at a slower cadence by callback from the
                    // service. The timer here is needed for gathering progress from the registry.
                    bool upgradeInProgress = TrackUpgradeProgress();
                    // The interval is set after every tick, which overrides the 200 ms set by
                    // StateUpdated once that tick has run. A status change therefore buys one fast
                    // tick, unless an upgrade is in progress.
                    _refreshTimer.Interval = upgradeInProgress ? FastRefreshIntervalMilliseconds : SlowRefreshIntervalMilliseconds;
                }
                finally
                {
                    // The guard is released even when a step throws, so later ticks are not locked
                    // out.
                    Interlocked.CompareExchange(ref inProgress, 0, 1);
                }
            };

            // In a background thread, register the notifier program with the service, notify the update manager to populate itself
            // with data, then start the refresh timer.            
            BackgroundWorker modeWorker = new BackgroundWorker();
            modeWorker.DoWork += (sender, args) =>
                {
                    // With 5 s between failed attempts, a five-minute window allows roughly sixty
                    // tries when the calls return quickly.
                    const int delayBeforeRetry = 5000;
                    const int maxRetryMinutes = 5;
                    var end = DateTime.UtcNow.AddMinutes(maxRetryMinutes);
                    var mode = Mode.Unknown;
                    while (DateTime.UtcNow < end && mode == Mode.Unknown)
                    {
                        // Each time the notifier is kicked off it will ask the Service to upgrade the connection and re-register call back methods.
                        // This is needed because the notifier may be reopened while the service has been running unattended for a while and the connection may have broken.
                        communicator.Reconnect();
                        mode = communicator.RegisterNotifierCallbackChannel();

                        // Extend notifier registration timeout if upgrade is in progress to disregard client not-ready messages during upgrade
                        if (_registry.UpgradeStatus == UpgraderApplicationStatus.UpgradeInProgress)
                        {
                            Log.Debug("Upgrade in progress - extending timeout by 5 mins");
                            // The deadline moves to five minutes past now on every attempt made
                            // while the registry reports an upgrade, so retries continue as long
                            // as that status lasts.
                            end = DateTime.UtcNow.AddMinutes(maxRetryMinutes);
                        }
                        
                        // There is no sleep after a successful registration; the loop exits at
                        // once.
                        if (mode == Mode.Unknown)
                            Thread.Sleep(delayBeforeRetry);
                    }
                    // The last mode is handed to RunWorkerCompleted, and it is still Unknown if
                    // the deadline passed.
                    args.Result = mode;
                };
            modeWorker.RunWorkerCompleted += (sender, args) =>
            {
                ServerMode = (Mode) args.Result;
                // Unless an exit is already under way, ExitNotifierApplication ends the process
                // here, so the timer is not started.
                if (ServerMode == Mode.Unknown)
                {
                    Log.Fatal("Could not connect to upgrade service within 5 minutes");
                    ExitNotifierApplication(Strings.Get("RegistrationFailed"));
                }

                // Polling starts only after registration has produced a mode.
                _refreshTimer.Start();
                // An update is announced only for a product the notifier prompts for that has an
                // available version; the notification manager needs a product with configuration.
                foreach (var product in ProductsToPrompt.Where(p => ReadOnlyConfig[p].Available.ProductVersion.IsValid()))
                    _notificationManager.Show(NotificationMessageCode.DownloadAvailable, product);
                RefreshContextMenu();
                // The worker runs only once, so it is disposed from its own completion handler.
                modeWorker.Dispose();
            };
            modeWorker.RunWorkerAsync();
        }

        public void RefreshContextMenu() { _contextMenu.Show(); _contextMenu.Refresh(); }
        
        public void ShowMainForm()
        {
            try
            {
                // A form that has been disposed, whether by CloseWindow or by the user closing it,
                // is replaced with a new one.
                if (_updateManager == null || _updateManager.IsDisposed)
                    _updateManager = new FrmUpdateManager(this, _olpSystemSettings, _communicator, _registry, _terminalStorage, _pinStorage);
                // Position, state, visibility and activation are reapplied on every call, so a
                // minimized or hidden window is restored and brought forward.
                _updateManager.StartPosition = FormStartPosition.CenterScreen;
                _updateManager.WindowState = FormWindowState.Normal;
                _updateManager.Visible = true;
                _updateManager.Activate();
            }
            catch (ObjectDisposedException) { }
        }

        private void SlowUpdate()
        {
            // While an upgrade runs, the service is not queried; progress then comes from the
            // registry in TrackUpgradeProgress.
            if (_registry.UpgradeStatus == UpgraderApplicationStatus.UpgradeInProgress)
            {
                Log.Debug("Upgrade in progress - skipping service status check");
                return;
            }

            var status = _communicator.GetStatus();
            // Service status could not be determined - show not registered state
            if (status == null)
            {
                // This writes the field, not the property, so StateUpdated is not called and this
                // write does not make the next tick rerun SlowUpdate.
                _applicationStatus = UpgraderApplicationStatus.Unknown;
                _updateManager.ShowCurrentState();
                return;
            }

            ProductToUpgrade = status.Product;
            
            // ignore product version if the product is unknown
            if (ProductToUpgrade == SupportedProduct.SENTINEL)
                _targetVersion = NullVersion;
            else
                _targetVersion = ReadOnlyConfig[ProductToUpgrade].Downloaded.ProductVersion;
            
            DownloadedBytes = status.DownloadedBytes;
            TotalBytes = status.TotalBytes;
            // This is the same direct field write, so polled status changes do not retrigger
            // SlowUpdate.
            _applicationStatus = status.Status;
            _updateManager.ShowCurrentState();

            // The remote upgrade pop-up is kept open only while the service reports
            // RemoteUpgradeInProgress; any other status closes it.
            var stillShowingMessageChange = _notificationManager.IsShowingRemoteUpgrade && status.Status != UpgraderApplicationStatus.RemoteUpgradeInProgress;
            if (stillShowingMessageChange)
                _notificationManager.CloseRemoteUpgrade();
        }

        /// <summary>
        /// Gather information from the registry and display it in the progress notification message.
        /// </summary>
        private bool TrackUpgradeProgress()
        {
            // Normal clears stale progress text and closes the progress pop-up, but the checks below
            // still run so that a registry upgrade can take over.
            if (ApplicationStatus == UpgraderApplicationStatus.Normal)
            {
                // This runs on every tick while the status is Normal, so the pop-up stays closed
                // and the text stays empty.
                _notificationManager.CloseProgressNotification();
                CurrentUpgradeProgress = string.Empty; // Clear the client progress
            }

            // Only the in-progress and failed states keep progress tracking on; any other status
            // defers to the registry.
            if (ApplicationStatus != UpgraderApplicationStatus.UpgradeInProgress &&
                ApplicationStatus != UpgraderApplicationStatus.UpgradeFailed &&
                ApplicationStatus != UpgraderApplicationStatus.UpgradeFailed)
            {
                // If state is unknown because the service either isn't responding to or isn't intalled,
                // use the registry status to set messages
                var status = _registry.UpgradeStatus;
                if (status == UpgraderApplicationStatus.UpgradeInProgress)
                {
                    Log.Debug("Changing status to UpgradeInProgress to match registry status");
                    // Setting the property calls StateUpdated, which puts the timer back at the
                    // 200 ms rate.
                    ApplicationStatus = UpgraderApplicationStatus.UpgradeInProgress;
                } else
                    return false;  // notify upper level code that upgrade is not in progress
            }
            
            // Returning true from here on keeps the timer at 200 ms for as long as the upgrade is
            // tracked.
            InstallProgressStatus newProgressCode = _registry.UpgradeProgress;

            // no change since last update, don't update the text.
            if (_progressCode == newProgressCode) return true;

            Log.Debug("Registry progress code updated from {0} ({1}) to {2} ({3})", _progressCode, (int)_progressCode, newProgressCode, (int)newProgressCode);
            
            _progressCode = newProgressCode;
            // The manager returns the text it displayed, which becomes CurrentUpgradeProgress for
            // the form to show.
            CurrentUpgradeProgress = _notificationManager.ShowUpgradeProgress(newProgressCode, ProductToUpgrade, _targetVersion);
            _updateManager.ShowCurrentState();

            return true;
        }

        public void ShowNewUpdateForm(bool alreadyDownloaded)
        {
            using (Log.DebugScoped("Showing update form (downloaded {0})", alreadyDownloaded))
            {
                // SENTINEL remains when no prompted product has a valid downloaded or available
                // version, depending on alreadyDownloaded.
                var availableProduct = SupportedProduct.SENTINEL;
                foreach (var productToPrompt in ProductsToPrompt)
                {
                    var version = alreadyDownloaded 
                        ? Config[productToPrompt].Downloaded.ProductVersion
                        : Config[productToPrompt].Available.ProductVersion;
                    if (!version.IsValid()) continue;
                    Log.Debug("Found version {0} of {1}", version, productToPrompt);
                    availableProduct = productToPrompt;
                    break;
                }

                var frmUpdate = new FrmNewUpdate(this, _olpSystemSettings, _communicator, _pinStorage, alreadyDownloaded, availableProduct);
                // The dialog is modal and is disposed once it closes.
                frmUpdate.ShowDialog();
                frmUpdate.Dispose();
            }
        }
        
        private void ExitNotifierApplication(string exitMessage)
        {
            // Both the menu Exit and the service Shutdown callback land here; only the first call
            // proceeds.
            if (_isExitInitiated)
                return;
            _isExitInitiated = true;
            
            Log.Info("Exiting notifier with message \"{0}\"", exitMessage);
            // Dispose runs before the message box, so the timer is stopped and the window closed
            // while the user reads the message.
            Dispose();
            if (!String.IsNullOrEmpty(exitMessage))
                FrmMessage.Show(exitMessage, MessageButtons.OK);
            // The process ends with code 0 even after a failure message.
            Environment.Exit(0);
        }

        private void CloseWindow()
        {
            if (_updateManager.IsDisposed) return;
            
            Action closingAction = () =>
            {
                // Close applies only to a visible window; Dispose runs either way.
                if (_updateManager.Visible)
                    _updateManager.Close();
                _updateManager.Dispose();
            };

            // When called from a thread other than the one that created the form, Invoke runs the
            // close on the form's own thread.
            if (_updateManager.InvokeRequired)
                _updateManager.Invoke(closingAction);
            else
                closingAction();
        }

        public void Dispose()
        {
            // The timer stops first, so no new tick is scheduled while the window is being closed.
            _refreshTimer.Stop();
            CloseWindow();
            _contextMenu.Hide();
        }
    }
}
