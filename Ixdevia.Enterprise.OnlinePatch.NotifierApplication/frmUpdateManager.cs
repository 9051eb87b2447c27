/*
 * Drives the update manager dialog: it reads download and install status from the shared notifier
 * state and registry, and sends download, pause, resume, cancel, install, check and rollout
 * requests through the service communicator. Every refresh goes through ShowCurrentState, which
 * picks a Show…State method for the current application status; each of these builds a fresh
 * UiState and hands it to Apply, which sets the visibility, enabled state and text of every
 * control at once. Button handlers first ask for an employee PIN when security is on, show a
 * transient waiting state, and then call the communicator. When a call fails they show a message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    /// <summary>
    /// The download button has one click handler for Download, Pause and Resume, so the Show…State
    /// methods must set its text before the user clicks, because the handler picks its action by
    /// comparing that text.
    /// </summary>
    public class FrmUpdateManager : Form
    {
        /// <summary>
        /// UI state updated by <see cref="FrmUpdateManager.Apply"/>.
        /// Store as many properties in local variables as possible.
        /// </summary>
        /// <remarks>
        /// <para>It is generally clearer overall to reset the properties to
        /// the defaults and only set properties that are intended for the
        /// current state.</para>
        /// </remarks>
        private sealed class UiState
        {
            /// <summary>
            /// Starts with the default cursor, so any state that does not ask for the wait cursor
            /// puts the normal cursor back.
            /// </summary>
            public UiState()
            {
                Cursor = Cursors.Default;
            }
            
            /// <summary>
            /// A plain bool button is always shown, and false only disables it, so a state that
            /// leaves these unset shows them greyed out.
            /// </summary>
            public bool BtnAdvSettings { get; set; }
            public bool BtnCheckNow { get; set; }
            public bool BtnRollout { get; set; }
            public bool BtnOk { get; set; }
            /// <summary>
            /// A nullable button is hidden when null, shown disabled when false and shown enabled
            /// when true.
            /// </summary>
            public bool? BtnCancel { get; set; }
            public bool? BtnDownload { get; set; }
            public bool? BtnInstall { get; set; }
            public string LblDownloadedAndReadyToInstall { get; set; } // Value being null means the control should not be enabled
            public string LblProgressString { get; set; } // Value being null means the control should not be enabled
            public string LblUpdateProgressString { get; set; } // Value being null means the control should not be enabled
            public string LblUpdateString { get; set; } // Value being null means the control should not be enabled
            /// <summary>
            /// A link is shown only when true, so unset links are hidden.
            /// </summary>
            public bool LinkDownloadedReleaseNote { get; set; }
            public bool LinkUpdateReleaseNote { get; set; }
            /// <summary>
            /// The value is written to ProgressBar.Value, so it must lie within that bar's Minimum
            /// and Maximum.
            /// </summary>
            public int? PbDownload { get; set; } // Value being null means the control should not be enabled
            public int? PbUpgrade { get; set; } // Value being null means the control should not be enabled
            public Cursor Cursor { get; set; }
        }

        private static readonly OnlinePatchTrace Log =
            new OnlinePatchTrace(
                "NotifierApplication.FrmUpdateManager",
                "FrmUpdateManager");

        readonly IOlpSystemSettings _olpSystemSettings;
        readonly IServiceCommunicator _communicator;
        readonly INotifierState _notification;
        readonly Abstraction.IOlpRegistry _registry;

        readonly ITerminalStorage _terminalStorage;
        readonly IEmployeePinStorage _pinStorage;

        /// <summary>
        /// Added to the upgrade bar on each refresh during terminal patching. The bar wraps back to
        /// its minimum when it would reach the maximum.
        /// </summary>
        const int IncrementUpgradeProgressBar = 5;

        /// <summary>
        /// Every product lookup and communicator call in this form uses this fixed POS value.
        /// </summary>
        SupportedProduct Product
        {
            get
            {
                return SupportedProduct.POS;
            }
        }
        /// <summary>
        /// Caps the downloaded bytes at the package size before scaling, so the result stays in 0
        /// to 100. For example, 300 of 1200 bytes gives 300*100/1200 = 25, and 1500 of 1200 gives
        /// 100.
        /// </summary>
        int PercentDownloaded
        {
            get
            {
                return (int)(Math.Min(_notification.DownloadedBytes, PackageFileSize)
                             *100/PackageFileSize);
            }
        }
        /// <summary>
        /// Never returns zero, which keeps the division in PercentDownloaded safe. It prefers the
        /// live total from the notifier state, then the size in the configuration, and if neither
        /// is set it logs an error and uses a fixed fallback.
        /// </summary>
        long PackageFileSize
        {
            get
            {
                if (_notification.TotalBytes != 0)
                {
                    return _notification.TotalBytes;
                }

                long fileSize = _notification.ReadOnlyConfig[Product].Available.PackageFileSize;
                if (fileSize > 0)
                {
                    return fileSize;
                }

                Log.Error("Package file size is zero in the Configuration File");
                return 1073741824L;
            }
        }
        /// <summary>
        /// All six dependencies are required. Any null one throws before the form is built.
        /// </summary>
        public FrmUpdateManager( 
            INotifierState notification,
            IOlpSystemSettings olpSystemSettings,
            IServiceCommunicator communicator,
            Abstraction.IOlpRegistry registry,
            ITerminalStorage terminalStorage, 
            IEmployeePinStorage pinStorage )
        {
            if (notification == null)
            {
                throw new ArgumentNullException( "notification" );
            }

            if (olpSystemSettings == null)
            {
                throw new ArgumentNullException("OlpSystemSettings");
            }

            if (communicator == null)
            {
                throw new ArgumentNullException( "communicator" );
            }

            if (registry == null)
            {
                throw new ArgumentNullException( "registry" );
            }

            if (terminalStorage == null)
            {
                throw new ArgumentNullException( "terminalStorage" );
            }

            if (pinStorage == null)
            {
                throw new ArgumentNullException( "pinStorage" );
            }

            _notification = notification;
            _communicator = communicator;
            _registry = registry;
            _terminalStorage = terminalStorage;
            _pinStorage = pinStorage;
            _olpSystemSettings = olpSystemSettings;

            InitializeComponent();
            this.Icon = Properties.Resources.Ixdevia;

            // This must run after InitializeComponent, which sets TopMost to true. With a mock
            // notifier state the form is not kept on top and the debug button is shown.
            bool isDebug = notification is MockNotifierState;
            TopMost = !isDebug;
            btnDebug.Visible = isDebug;
        }

        /// <summary>
        /// If no POS product is installed, the process ends before any layout is done. Otherwise
        /// the localized texts are applied, then the buttons and links are realigned, and finally
        /// the first state is shown.
        /// </summary>
        private void frmUpdateManager_Load(object sender, EventArgs e)
        {
            Log.Debug("Load update manager dialog");

            if (!ApplicationHelper.HaveProduct(SupportedProduct.POS, _registry))
            {
                Log.Fatal("No products installed, exiting");
                System.Environment.Exit(0);
            }
            // Setup layout and text instead of using the form designer
            
            // Layout row 1
            int cancelDownloadRight = btnDownload.Right;
            {
                this.Text = Strings.Get( "UpdateManager" );
                lblCheckString.Text = Strings.Get( "lblCheckString.Text" );
                
                lblLocalVersionString.Text = Strings.Get("Lversion");
                // Lines the version value up just after the localized caption, whose width depends
                // on the text set on the line above.
                lblLocalVersion.Left = lblLocalVersionString.Right; // Will likley need to be updated if the text changes mid stream (e.g. "Not installed")

                tabPOS.Text = Strings.Get( "POS" );
                grpUpdates.Text = Strings.Get( "Updates" );

                btnOK.Text = Strings.Get( "Ok" );
                btnCancel.Text = Strings.Get( "Cancel" );
                btnInstall.Text = Strings.Get( "Install" );
                btnRollout.Text = Strings.Get( "Rollout" );
                btnCheckNow.Text = Strings.Get( "CheckNow" );
                btnDownload.Text = Strings.Get( "Download" );
                btnAdvSettings.Text = Strings.Get( "AdvancedSetting" );

                // Align the fixed width download/install buttons
                int lwidth = Math.Max( Math.Max( btnInstall.Width, btnDownload.Width ), btnCancel.Width );
                int left = cancelDownloadRight - lwidth;
                btnCancel.Width = btnInstall.Width = btnDownload.Width = lwidth;
                btnCancel.Left = btnInstall.Left = btnDownload.Left = left;

                llDownloadedReleaseNote.Text = Strings.Get("ReleaseNotes");
                llUpdateReleaseNote.Text = Strings.Get("ReleaseNotes");

                // Each release-note link sits just to the left of the button on its row. This only
                // works because the buttons were moved first.
                llUpdateReleaseNote.Left = btnDownload.Left - (llUpdateReleaseNote.Width + 5);
                llDownloadedReleaseNote.Left = btnInstall.Left - (llDownloadedReleaseNote.Width + 5);

                this.Width = lwidth + llUpdateReleaseNote.Width + 390;
            }

            ShowCurrentState();

        }

        /// <summary>
        /// In every other status the form is hidden and the close goes ahead. While a
        /// hardware-mismatch upgrade or terminal patching is underway, the close is cancelled so
        /// the dialog stays up.
        /// </summary>
        private void FrmUpdateManager_FormClosing(object sender, FormClosingEventArgs e)
        {
            Log.Debug( "Update manager closing" );
            if (
                _notification.ApplicationStatus != UpgraderApplicationStatus.UpgradeInitiated &&
                _notification.ApplicationStatus != UpgraderApplicationStatus.UpgradeInProgress)
            {
                this.Hide();
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Refreshes on every activation, so the dialog shows the latest status when it is brought
        /// to the front.
        /// </summary>
        private void frmUpdateManager_Activated(object sender, EventArgs e)
        {
            Log.Debug( "Update manager activated" );
            ShowCurrentState();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Log.Debug( "UpdateMgr: OK clicked, hiding" );
            this.Hide();
        }

        /// <summary>
        /// Asks for the PIN and then for a Yes to the confirmation; either refusal ends the handler
        /// with no change. If the cancel request fails, the cancelling state is replaced with the
        /// current state again.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            using (DebugTraceScope _ = Log.DebugScoped("OlpNotifier: Cancelling download"))
            {
                if (!IsPinValidCheck())
                {
                    return;
                }

                DialogResult result = FrmMessage.Show(Strings.Get("CancelDownloading"), MessageButtons.YesNo);
                if (result != DialogResult.Yes)
                {
                    return;
                }

                ShowCancellingState();
                if (!_communicator.TryDownloadUpdates(InputSignal.Cancel, Product))
                {
                    FrmMessage.Show(Strings.Get("DownloadCancelFailed"), MessageButtons.OK);
                    ShowCurrentState();
                }
            }
        }

        private void btnDebug_Click(object sender, EventArgs e)
        {
            FrmDebug fd = new FrmDebug(_notification, _olpSystemSettings);
            fd.Show(this);
        }

        /// <summary>
        /// Needs no PIN. The dialog is always refreshed afterwards, whether the check succeeded or
        /// not.
        /// </summary>
        private void btnCheckNow_Click(object sender, EventArgs e)
        {
            Log.Debug("Checking for updates");
            ShowCheckingForUpdatesState();
            if (!_communicator.TryCheckForUpdatesFromIxdevia())
            {
                FrmMessage.Show(Strings.Get("CheckNowFailed"), MessageButtons.OK);
            }

            ShowCurrentState();
        }

        /// <summary>
        /// Outside Ctrl+Alt, a PIN is asked for only when site overwrite settings are on. The
        /// settings dialog always opens, but its configuration group is disabled when the PIN was
        /// not valid.
        /// </summary>
        private void btnAdvSettings_Click(object sender, EventArgs e)
        {
            // Attempt to use a backdoor combination of keys to toggle visibility of the debugger (Ctrl+Alt)
            if ((Control.ModifierKeys & (Keys.Control | Keys.Alt)) == (Keys.Control | Keys.Alt))
            {
                btnDebug.Visible = !btnDebug.Visible;
            }
            else
            {
                Log.Debug("Showing settings");

                bool isPinValid = _notification.ReadOnlyConfig.SiteOverwriteSettings ? IsPinValidCheck() : true;

                FrmAdvSetting frmAdvSettings = new FrmAdvSetting( _notification, _olpSystemSettings )
                {
                    StartPosition = FormStartPosition.CenterParent,
                    grpboxConfiguration = { Enabled = isPinValid }
                };
                frmAdvSettings.ShowDialog();
                frmAdvSettings.Dispose();
            }
        }

        /// <summary>
        /// The action is chosen by the button's current text, which ShowNormalState and
        /// ShowDownloadingState set. On success the form is not refreshed here; the new state
        /// appears on the next ShowCurrentState call.
        /// </summary>
        private void btnDownload_Click(object sender, EventArgs e)
        {
            if (!IsPinValidCheck())
            {
                return;
            }

            if (btnDownload.Text == Strings.Get("Download"))  // Download button
            {
                Log.Debug("Download clicked");
                ShowInitiatingDownloadState();
                if (!_communicator.TryDownloadUpdates(InputSignal.NoSignal, Product))
                {
                    FrmMessage.Show(Strings.Get("DownloadFailedToStart"), MessageButtons.OK);
                    return;
                }
            }
            else if (btnDownload.Text == Strings.Get("Pause"))  // Pause button
            {
                Log.Debug("Pause clicked");
                if (!_communicator.TryDownloadUpdates(InputSignal.Pause, Product))
                {
                    FrmMessage.Show(Strings.Get("DownloadFailedToPause"), MessageButtons.OK);
                    return;
                }
            }
            else if (btnDownload.Text == Strings.Get("Resume"))  // Resume button
            {
                Log.Debug("Resume clicked");
                if (!_communicator.TryDownloadUpdates(InputSignal.Resume, Product))
                {
                    FrmMessage.Show(Strings.Get("DownloadFailedToResume"), MessageButtons.OK);
                    return;
                }
            }
        }

        /// <summary>
        /// After the PIN check the upgrade-initiating state is shown. It stays until the next
        /// refresh, even when the install request fails.
        /// </summary>
        private void btnInstall_Click(object sender, EventArgs e)
        {
            Log.Debug("Install clicked");
            if (!IsPinValidCheck())
            {
                return;
            }
            ShowInitiatingUpgradeState();
            if (!_communicator.TryInstallUpdates(Product))
            {
                FrmMessage.Show( Strings.Get("InstallFailedToStart"), MessageButtons.OK );
            }
        }

        /// <summary>
        /// Determine if rollout is available.
        /// </summary>
        bool CanRollout()
        {
            if (_notification.ConnectedClients < 1)
            {
                return false;
            }

            var pos = _notification.ReadOnlyConfig[SupportedProduct.POS];
            return pos.Client.ProductVersion != null && pos.Client.ProductVersion.IsValid() && !pos.IsRolloutActive;
        }

        /// <summary>
        /// The wait cursor is reset in the finally block, so every early return still restores it.
        /// </summary>
        private void btnRollout_Click(object sender, EventArgs e)
        {
            Log.Debug("Rollout clicked");
            if (!IsPinValidCheck())
            {
                return;
            }
            this.Cursor = Cursors.WaitCursor;
            try
            {
                // Recheck that a rollout is still possible
                if (!CanRollout())
                {
                    return;
                }

                // When no terminals are down, the rollout goes ahead with no prompt. Otherwise the
                // user must confirm with Yes, and the message shows the count of down terminals
                // against the total.
                int downPos = _communicator.CheckForDownClientTerminals();
                string message = Strings.Get("ContinueWithRollout", downPos, _terminalStorage.TotalClientTerminals);
                if (0 != downPos &&
                    FrmMessage.Show(message, MessageButtons.YesNo) != DialogResult.Yes)
                {
                    return; // User opted out
                }

                // btnRollout.Visible will be refreshed by the call to ShowCurrentState at the end of this event
                // handler AFTER the Update Server UpdateStatus has changed
                if (_communicator.TryStartReportUpgradeStatusTimer())
                {
                    // Marks the rollout active only when the report timer actually started, which
                    // makes CanRollout false on the next refresh.
                    _notification.Config.Pos.IsRolloutActive = true;
                }
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Opens the available update's notes only when the value starts with "www" or "http". Any
        /// other value, or null, does nothing.
        /// </summary>
        private void llUpdateReleaseNote_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            string launchPath = _notification.ReadOnlyConfig.Pos.Available.ReleaseNotes;
            if (launchPath != null)
            {
                if (launchPath.StartsWith("www") || launchPath.StartsWith("http"))
                {
                    Log.Info( "UpdateMgr: Opening release notes from {0} for available update", launchPath );
                    System.Diagnostics.Process.Start(launchPath);
                }
            }
        }

        /// <summary>
        /// Same rule as the available-update link, but it reads the downloaded package's release
        /// notes.
        /// </summary>
        private void llDownloadedReleaseNote_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            string launchPath = _notification.ReadOnlyConfig.Pos.Downloaded.ReleaseNotes;
            if (launchPath != null)
            {
                if (launchPath.StartsWith("www") || launchPath.StartsWith("http"))
                {
                    Log.Info( "UpdateMgr: Opening release notes from {0} for downloaded update", launchPath );
                    System.Diagnostics.Process.Start(launchPath);
                }
            }
        }

        /// <summary>
        /// Can be called from any thread. It returns at once when the form is disposed or hidden,
        /// and otherwise runs itself again on the UI thread through Invoke before it touches any
        /// control.
        /// </summary>
        public void ShowCurrentState()
        {
            if (IsDisposed || !Visible)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action(ShowCurrentState));
                return;
            }

            // Clears cached culture data so that the last-check timestamp below is formatted with
            // the current regional settings.
            CultureInfo.CurrentCulture.ClearCachedData();

            Version localVersion = _registry.InstalledPosVersion;

            var applicationStatus = _notification.ApplicationStatus;
            // While the service is unreachable or a terminal is patching, the last-check label
            // keeps its earlier text.
            if (applicationStatus != UpgraderApplicationStatus.Unknown &&
                applicationStatus != UpgraderApplicationStatus.UpgradeInProgress)
            {
                lblCheckString.Text = Strings.Get("LastCheck", FormatLastCheckTime(_notification.ReadOnlyConfig.LastUpdateCheckTimestamp));
            }
            // A registry version of 0.0.0 is shown as the not-installed text.
            lblLocalVersion.Text = localVersion.Equals(new Version("0.0.0")) ? Strings.Get("PosIsNotInstalled") : localVersion.ToString();

            switch (applicationStatus)
            {
                case UpgraderApplicationStatus.Unknown:
                    // Every bottom-row button is left visible but disabled, and only the
                    // connection message is shown.
                    Apply(new UiState
                    {
                        LblUpdateProgressString = Strings.Get("UnableToConnect"),
                        BtnAdvSettings = false,
                        BtnCheckNow = false,
                        BtnRollout = false,
                        BtnOk = false
                    });
                    break;
                case UpgraderApplicationStatus.Normal:
                    ShowNormalState();
                    break;
                case UpgraderApplicationStatus.Downloading:
                case UpgraderApplicationStatus.Paused:
                    // Paused passes true, so the download button reads Resume. Downloading passes
                    // false, so it reads Pause.
                    ShowDownloadingState(_notification.ApplicationStatus == UpgraderApplicationStatus.Paused);
                    break;
                case UpgraderApplicationStatus.UpgradeInitiated:
                    Apply(new UiState
                    {
                        LblUpdateProgressString = Strings.Get("UpgradeInitiated", Strings.ProductName(_notification.ProductToUpgrade))
                    });
                    break;
                case UpgraderApplicationStatus.DbMachineUpgradeInProgress:
                case UpgraderApplicationStatus.RemoteUpgradeInProgress:
                    Apply(new UiState
                    {
                        LblUpdateProgressString = Strings.Get("UpgradeInProgressOnDBMS")
                    });
                    break;
                case UpgraderApplicationStatus.UpgradeInProgress:
                {
                    // Shows the initialising message only when the registry reports DBPatching and
                    // no progress text has arrived yet. In every other case it shows installing
                    // progress.
                    if (_registry.UpgradeProgress != InstallProgressStatus.UpgradeDatabase ||
                        (!string.IsNullOrEmpty(_notification.CurrentUpgradeProgress)))
                    {
                        ShowInstallingState();
                    }
                    else
                    {
                        Apply(new UiState
                        {
                            LblUpdateProgressString = Strings.Get("UpgradeInitialising")
                        });
                    }
                    break;
                }
                case UpgraderApplicationStatus.ResumingUpgrade:
                    Apply(new UiState
                    {
                        LblUpdateProgressString = _notification.CurrentUpgradeProgress
                    });
                    break;
                default:
                    // For any other status, only Check Now, Advanced Settings and OK are enabled,
                    // and the other controls are hidden or disabled.
                    Apply(new UiState
                    {
                        BtnCheckNow = true,
                        BtnAdvSettings = true,
                        BtnOk = true
                    });
                    break;
            }
        }

        /// <summary>
        /// Resets the download button text to Download so its next click starts a download. The
        /// update label reads "available" when an update is available, is hidden when only a
        /// download is ready, and reads "no update" when there is neither.
        /// </summary>
        void ShowNormalState()
        {
            Version versionAvailable = _notification.ReadOnlyConfig.Pos.Available.ProductVersion;
            Version versionDownloaded = _notification.ReadOnlyConfig.Pos.Downloaded.ProductVersion;

            bool updateAvailable = versionAvailable.IsValid();
            bool updateDownloaded = versionDownloaded.IsValid();

            btnDownload.Text = Strings.Get( "Download" );

            Apply(new UiState
            {
                // Bottom row enablings
                BtnRollout = CanRollout(),
                BtnCheckNow = true,
                BtnAdvSettings = true,
                BtnOk = true,
                // Second row enablings
                BtnDownload = updateAvailable ? true : (bool?)null,
                // Text
                LblUpdateString = updateAvailable ? Strings.Get("VersionAvailable", versionAvailable) : (updateDownloaded ? null : Strings.Get("NoUpdate")),
                LinkUpdateReleaseNote = !string.IsNullOrEmpty(_notification.ReadOnlyConfig.Pos.Available.ReleaseNotes),
                // Third row enablings
                BtnInstall = updateDownloaded ? true : (bool?)null,
                // Text
                LblProgressString = updateDownloaded ? Strings.Get("VersionDownloaded", versionDownloaded) : null,
                LblDownloadedAndReadyToInstall = updateDownloaded ? FormatDownloadedVersionPriorityText(_notification) : null,
                LinkDownloadedReleaseNote = !string.IsNullOrEmpty(_notification.ReadOnlyConfig.Pos.Downloaded.ReleaseNotes)
            });
        }

        void ShowCheckingForUpdatesState()
        {
            Apply(new UiState
            {
                LblUpdateString = Strings.Get("CheckingForUpdates"),
                Cursor = Cursors.WaitCursor
            });
        }

        /// <summary>
        /// Shows cancel and the pause/resume button, the percent bar and a size line. The version
        /// and release notes come from the product being upgraded, not from the fixed Product.
        /// </summary>
        void ShowDownloadingState(bool paused)
        {
            int percentDownloaded = PercentDownloaded;
            string totalSize = Util.SizeToFriendlyString( PackageFileSize );
            string downloadedSize = Util.SizeToFriendlyString( _notification.DownloadedBytes );
            btnDownload.Text = paused ? Strings.Get("Resume") : Strings.Get("Pause");

            Apply(new UiState
            {
                // Bottom row enablings
                BtnCancel = true,
                BtnDownload = true,
                // Second row progress bar value
                PbDownload = percentDownloaded,
                // Third row text
                LblProgressString = Strings.Get("DownloadingSize", percentDownloaded, downloadedSize, totalSize),
                LblUpdateString = Strings.Get("Downloading", Strings.ProductName(_notification.ProductToUpgrade), _notification.ReadOnlyConfig[_notification.ProductToUpgrade].Available.ProductVersion),
                // Text
                LinkUpdateReleaseNote = !string.IsNullOrEmpty(_notification.ReadOnlyConfig[_notification.ProductToUpgrade].Available.ReleaseNotes)
            });
        }

        /// <summary>
        /// Shows zero progress and a cancelling message with the wait cursor while the cancel
        /// request runs.
        /// </summary>
        void ShowCancellingState()
        {
            string downloadedSize = Util.SizeToFriendlyString( 0 );
            string totalSize = Util.SizeToFriendlyString( 0 );

            Apply(new UiState
            {
                LblProgressString = Strings.Get("DownloadingSize", 0, totalSize, downloadedSize),
                LblUpdateProgressString = Strings.Get("Cancelling"),
                Cursor = Cursors.WaitCursor
            });
        }

        /// <summary>
        /// Shows zero progress with the wait cursor until the download request returns and a later
        /// refresh replaces this state.
        /// </summary>
        void ShowInitiatingDownloadState()
        {
            string downloadedSize = Util.SizeToFriendlyString( 0 );
            string totalSize = Util.SizeToFriendlyString( 0 );

            Apply(new UiState
            {
                LblProgressString = Strings.Get("DownloadingSize", 0, totalSize, downloadedSize),
                LblUpdateProgressString = Strings.Get("InitiatingDownload"),
                Cursor = Cursors.WaitCursor
            });
        }

        void ShowInitiatingUpgradeState()
        {
            Apply(new UiState
            {
                LblUpdateProgressString = Strings.Get("UpgradeInitiating"),
                Cursor = Cursors.WaitCursor
            });
        }

        /// <summary>
        /// Each refresh during patching moves the upgrade bar one step through IncrementProgressBar
        /// and shows the service's progress text.
        /// </summary>
        void ShowInstallingState()
        {
            Apply(new UiState
            {
                PbUpgrade = IncrementProgressBar(),
                LblUpdateProgressString = _notification.CurrentUpgradeProgress,
                Cursor = Cursors.WaitCursor
            });
        }

        /// <summary>
        /// During terminal patching the bar value goes up by the step and wraps to the minimum once
        /// it would reach the maximum. For example, with a maximum of 100, a value of 40 becomes
        /// 45, and 95 becomes the minimum. Other statuses keep the current value, and any exception
        /// is logged and also keeps it.
        /// </summary>
        private int IncrementProgressBar()
        {
            try
            {
                if (_notification.ApplicationStatus == UpgraderApplicationStatus.Normal)
                    return pbUpgrade.Maximum; // Anything, it won't be used.

                if (_notification.ApplicationStatus == UpgraderApplicationStatus.UpgradeInProgress)
                {
                    int incrementValue = pbUpgrade.Value + IncrementUpgradeProgressBar;
                    return (incrementValue < pbUpgrade.Maximum) ?
                        incrementValue :
                        pbUpgrade.Minimum;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Error updating progress bar: {0}", ex);
            }

            return pbUpgrade.Value;
        }

        /// <summary>
        /// Sets every control on each call, so anything not set in the state goes back to its
        /// UiState default. Callers must therefore describe the whole screen, not just what
        /// changes.
        /// </summary>
        void Apply( UiState state )
        {
            //First Row
            ApplyButton( btnAdvSettings, state.BtnAdvSettings );
            ApplyButton( btnCancel, state.BtnCancel );
            ApplyButton( btnCheckNow, state.BtnCheckNow );
            ApplyButton( btnDownload, state.BtnDownload );
            ApplyButton( btnInstall, state.BtnInstall );
            ApplyButton( btnOK, state.BtnOk );
            ApplyButton( btnRollout, state.BtnRollout );

            ApplyLabel( lblDownloadedAndReadyToInstall, state.LblDownloadedAndReadyToInstall );
            ApplyLabel( lblProgressString, state.LblProgressString );
            ApplyLabel( lblUpdateProgressString, state.LblUpdateProgressString );
            ApplyLabel( lblUpdateString, state.LblUpdateString );

            ApplyLink( llDownloadedReleaseNote, state.LinkDownloadedReleaseNote );
            ApplyLink( llUpdateReleaseNote, state.LinkUpdateReleaseNote );

            ApplyProgress( pbDownload, state.PbDownload );
            ApplyProgress( pbUpgrade, state.PbUpgrade );

            Cursor = state.Cursor;
        }

        /// <summary>
        /// Null hides the button. A value shows it and sets whether it is enabled.
        /// </summary>
        static void ApplyButton( Button button, bool? value )
        {
            if ( !value.HasValue )
            {
                button.Visible = false;
            }
            else
            {
                button.Enabled = value.Value;
                button.Visible = true;
            }
        }

        /// <summary>
        /// Null hides the label and keeps its old text. Any other string, including an empty one,
        /// is written and shown.
        /// </summary>
        static void ApplyLabel( Label label, string value )
        {
            if ( value == null )
            {
                label.Visible = false;
            }
            else
            {
                label.Text = value;
                label.Visible = true;
            }
        }

        static void ApplyLink( LinkLabel link, bool value )
        {
            link.Visible = value;
        }

        /// <summary>
        /// The value is written before the bar is shown, and a hidden bar keeps its last value.
        /// </summary>
        static void ApplyProgress( ProgressBar progress, int? value )
        {
            if ( !value.HasValue )
            {
                progress.Visible = false;
            }
            else
            {
                progress.Value = value.Value;
                progress.Visible = true;
            }
        }

        /// <summary>
        /// With security off, this returns true without showing a dialog. If the PIN dialog is
        /// closed without a PIN, it returns false with no message. A wrong PIN shows a message and
        /// also returns false.
        /// </summary>
        bool IsPinValidCheck()
        {
            if (!_olpSystemSettings.IsSecurityEnabled)
            {
                return true;
            }

            FrmEmployeePin frmEmployeePin = new FrmEmployeePin(_pinStorage)
            {
                StartPosition = FormStartPosition.CenterParent
            };
            frmEmployeePin.ShowDialog(this);
            frmEmployeePin.Dispose();

            if (!frmEmployeePin.IsPinProvided)
            {
                return false;
            }

            if (frmEmployeePin.IsPinValid)
            {
                return true;
            }

            FrmMessage.Show( Strings.Get("InvalidPin"), MessageButtons.OK );
            return false;
        }

        /// <summary>
        /// A null timestamp shows the never-checked text. Any other value is formatted in the
        /// current culture.
        /// </summary>
        static string FormatLastCheckTime( DateTime? lastCheckTime )
        {
            if ( lastCheckTime.HasValue )
            {
                return lastCheckTime.Value.ToString( CultureInfo.CurrentCulture );
            }
            else
            {
                return Strings.Get("NeverChecked");
            }
        }

        /// <summary>
        /// On-demand packages get a fixed message. Mandatory packages get a countdown from whole
        /// calendar days, so times of day are ignored. For example, a sunset tomorrow at 09:00 seen
        /// today at 23:00 gives 1, which is the "tomorrow" text. A past sunset gives a negative
        /// number, which falls to the days text. A missing sunset or any other status gives null,
        /// which hides the label.
        /// </summary>
        static string FormatDownloadedVersionPriorityText( INotifierState notification )
        {
            switch ( notification.ReadOnlyConfig.Pos.Downloaded.PatchStatus )
            {
                case PatchStatusCode.High:
                    return Strings.Get("NotificationDownloadedForHighOnUpdateManager");

                case PatchStatusCode.Mandatory:
                    DateTime? sunsetTimestamp = notification.ReadOnlyConfig.Pos[UpgradePackageVersionType.DownloadedVersion].SunsetDateTime;

                    if ( sunsetTimestamp == null )
                        return null;

                    int daysRemains = (int)(( sunsetTimestamp.Value.Date - DateTime.Now.Date ).TotalDays );
                    switch ( daysRemains )
                    {
                        case 0:
                            return Strings.Get("NotificationDownloadedForMandatoryTodayOnUpdateManager", sunsetTimestamp.Value.ToShortTimeString());
                        case 1:
                            return Strings.Get("NotificationDownloadedForMandatoryTomorrowOnUpdateManager", sunsetTimestamp.Value.ToShortTimeString());
                        default:
                            return Strings.Get("NotificationDownloadedForMandatoryOnUpdateManager", daysRemains);
                    }

                default:
                    return null;
            }
        }

        /// <summary>
        /// Stays null here, so Dispose only disposes it if it has been set.
        /// </summary>
        private IContainer components = null;
        private Label lblLocalVersionString;
        private Label lblLocalVersion;
        private Button btnCheckNow;
        private Button btnDownload;
        private Label lblCheckString;
        private Label lblUpdateString;
        private Button btnInstall;
        private Button btnRollout;
        private Button btnAdvSettings;
        private ProgressBar pbDownload;
        private GroupBox grpUpdates;
        private LinkLabel llUpdateReleaseNote;
        private LinkLabel llDownloadedReleaseNote;
        private ToolStripMenuItem newUpdatesMenuItem;
        private TabPage tabPOS;
        private TabControl tabProducts;
        private Button btnOK;
        internal Label lblUpdateProgressString;
        private Label lblProgressString;
        private Button btnCancel;
        private ProgressBar pbUpgrade;
        private Label lblDownloadedAndReadyToInstall;
        private Button btnDebug;

        /// <summary>
        /// Disposes the component container when it exists, then lets the base form release its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree from the form's resources. The captions and TopMost set here are
        /// later replaced by the constructor and the Load handler.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmUpdateManager));
            this.lblLocalVersionString = new Label();
            this.lblLocalVersion = new Label();
            this.btnCheckNow = new Button();
            this.btnDownload = new Button();
            this.lblCheckString = new Label();
            this.lblUpdateString = new Label();
            this.btnInstall = new Button();
            this.lblProgressString = new Label();
            this.btnRollout = new Button();
            this.btnAdvSettings = new Button();
            this.pbDownload = new ProgressBar();
            this.grpUpdates = new GroupBox();
            this.lblDownloadedAndReadyToInstall = new Label();
            this.pbUpgrade = new ProgressBar();
            this.btnCancel = new Button();
            this.lblUpdateProgressString = new Label();
            this.llDownloadedReleaseNote = new LinkLabel();
            this.llUpdateReleaseNote = new LinkLabel();
            this.newUpdatesMenuItem = new ToolStripMenuItem();
            this.tabProducts = new TabControl();
            this.tabPOS = new TabPage();
            this.btnDebug = new Button();
            this.btnOK = new Button();
            this.grpUpdates.SuspendLayout();
            this.tabProducts.SuspendLayout();
            this.tabPOS.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblLocalVersionString
            // 
            resources.ApplyResources(this.lblLocalVersionString, "lblLocalVersionString");
            this.lblLocalVersionString.Name = "lblLocalVersionString";
            // 
            // lblLocalVersion
            // 
            resources.ApplyResources(this.lblLocalVersion, "lblLocalVersion");
            this.lblLocalVersion.Name = "lblLocalVersion";
            // 
            // btnCheckNow
            // 
            resources.ApplyResources(this.btnCheckNow, "btnCheckNow");
            this.btnCheckNow.Name = "btnCheckNow";
            this.btnCheckNow.Text = Properties.TrayNotifierMessages.CheckNow;
            this.btnCheckNow.UseVisualStyleBackColor = true;
            this.btnCheckNow.Click += new EventHandler(this.btnCheckNow_Click);
            // 
            // btnDownload
            // 
            resources.ApplyResources(this.btnDownload, "btnDownload");
            this.btnDownload.Name = "btnDownload";
            this.btnDownload.Text = Properties.TrayNotifierMessages.Download;
            this.btnDownload.UseVisualStyleBackColor = true;
            this.btnDownload.Click += new EventHandler(this.btnDownload_Click);
            // 
            // lblCheckString
            // 
            resources.ApplyResources(this.lblCheckString, "lblCheckString");
            this.lblCheckString.MaximumSize = new Size(400, 0);
            this.lblCheckString.Name = "lblCheckString";
            // 
            // lblUpdateString
            // 
            resources.ApplyResources(this.lblUpdateString, "lblUpdateString");
            this.lblUpdateString.MaximumSize = new Size(290, 50);
            this.lblUpdateString.Name = "lblUpdateString";
            // 
            // btnInstall
            // 
            resources.ApplyResources(this.btnInstall, "btnInstall");
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Text = Properties.TrayNotifierMessages.Install;
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new EventHandler(this.btnInstall_Click);
            // 
            // lblProgressString
            // 
            resources.ApplyResources(this.lblProgressString, "lblProgressString");
            this.lblProgressString.MaximumSize = new Size(290, 50);
            this.lblProgressString.Name = "lblProgressString";
            // 
            // btnRollout
            // 
            resources.ApplyResources(this.btnRollout, "btnRollout");
            this.btnRollout.Name = "btnRollout";
            this.btnRollout.Text = Properties.TrayNotifierMessages.Rollout;
            this.btnRollout.UseVisualStyleBackColor = true;
            this.btnRollout.Click += new EventHandler(this.btnRollout_Click);
            // 
            // btnAdvSettings
            // 
            resources.ApplyResources(this.btnAdvSettings, "btnAdvSettings");
            this.btnAdvSettings.Name = "btnAdvSettings";
            this.btnAdvSettings.Text = Properties.TrayNotifierMessages.AdvancedSetting;
            this.btnAdvSettings.UseVisualStyleBackColor = true;
            this.btnAdvSettings.Click += new EventHandler(this.btnAdvSettings_Click);
            // 
            // pbDownload
            // 
            resources.ApplyResources(this.pbDownload, "pbDownload");
            this.pbDownload.Name = "pbDownload";
            // 
            // grpUpdates
            // 
            resources.ApplyResources(this.grpUpdates, "grpUpdates");
            this.grpUpdates.Controls.Add(this.lblDownloadedAndReadyToInstall);
            this.grpUpdates.Controls.Add(this.pbUpgrade);
            this.grpUpdates.Controls.Add(this.btnCancel);
            this.grpUpdates.Controls.Add(this.lblUpdateProgressString);
            this.grpUpdates.Controls.Add(this.llDownloadedReleaseNote);
            this.grpUpdates.Controls.Add(this.llUpdateReleaseNote);
            this.grpUpdates.Controls.Add(this.lblUpdateString);
            this.grpUpdates.Controls.Add(this.btnDownload);
            this.grpUpdates.Controls.Add(this.lblProgressString);
            this.grpUpdates.Controls.Add(this.btnInstall);
            this.grpUpdates.Controls.Add(this.pbDownload);
            this.grpUpdates.Name = "grpUpdates";
            this.grpUpdates.TabStop = false;
            // 
            // lblDownloadedAndReadyToInstall
            // 
            this.lblDownloadedAndReadyToInstall.AutoEllipsis = true;
            resources.ApplyResources(this.lblDownloadedAndReadyToInstall, "lblDownloadedAndReadyToInstall");
            this.lblDownloadedAndReadyToInstall.MaximumSize = new Size(480, 40);
            this.lblDownloadedAndReadyToInstall.Name = "lblDownloadedAndReadyToInstall";
            // 
            // pbUpgrade
            // 
            resources.ApplyResources(this.pbUpgrade, "pbUpgrade");
            this.pbUpgrade.Name = "pbUpgrade";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = Properties.TrayNotifierMessages.Cancel;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // lblUpdateProgressString
            // 
            resources.ApplyResources(this.lblUpdateProgressString, "lblUpdateProgressString");
            this.lblUpdateProgressString.Name = "lblUpdateProgressString";
            // 
            // llDownloadedReleaseNote
            // 
            resources.ApplyResources(this.llDownloadedReleaseNote, "llDownloadedReleaseNote");
            this.llDownloadedReleaseNote.Name = "llDownloadedReleaseNote";
            this.llDownloadedReleaseNote.TabStop = true;
            this.llDownloadedReleaseNote.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llDownloadedReleaseNote_LinkClicked);
            // 
            // llUpdateReleaseNote
            // 
            resources.ApplyResources(this.llUpdateReleaseNote, "llUpdateReleaseNote");
            this.llUpdateReleaseNote.Name = "llUpdateReleaseNote";
            this.llUpdateReleaseNote.TabStop = true;
            this.llUpdateReleaseNote.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llUpdateReleaseNote_LinkClicked);
            // 
            // newUpdatesMenuItem
            // 
            this.newUpdatesMenuItem.Name = "newUpdatesMenuItem";
            resources.ApplyResources(this.newUpdatesMenuItem, "newUpdatesMenuItem");
            // 
            // tabProducts
            // 
            resources.ApplyResources(this.tabProducts, "tabProducts");
            this.tabProducts.Controls.Add(this.tabPOS);
            this.tabProducts.HotTrack = true;
            this.tabProducts.Name = "tabProducts";
            this.tabProducts.SelectedIndex = 0;
            // 
            // tabPOS
            // 
            this.tabPOS.Controls.Add(this.btnDebug);
            this.tabPOS.Controls.Add(this.grpUpdates);
            this.tabPOS.Controls.Add(this.btnRollout);
            this.tabPOS.Controls.Add(this.btnCheckNow);
            this.tabPOS.Controls.Add(this.lblLocalVersionString);
            this.tabPOS.Controls.Add(this.lblCheckString);
            this.tabPOS.Controls.Add(this.lblLocalVersion);
            resources.ApplyResources(this.tabPOS, "tabPOS");
            this.tabPOS.Name = "tabPOS";
            this.tabPOS.Text = Properties.TrayNotifierMessages.POS;
            this.tabPOS.UseVisualStyleBackColor = true;
            // 
            // btnDebug
            // 
            resources.ApplyResources(this.btnDebug, "btnDebug");
            this.btnDebug.Name = "btnDebug";
            this.btnDebug.UseVisualStyleBackColor = true;
            this.btnDebug.Click += new EventHandler(this.btnDebug_Click);
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.Text = Properties.TrayNotifierMessages.Ok;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // FrmUpdateManager
            // 
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.tabProducts);
            this.Controls.Add(this.btnAdvSettings);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmUpdateManager";
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Load += new EventHandler(this.frmUpdateManager_Load);
            this.Activated += new EventHandler(this.frmUpdateManager_Activated);
            this.FormClosing += new FormClosingEventHandler(this.FrmUpdateManager_FormClosing);
            this.grpUpdates.ResumeLayout(false);
            this.grpUpdates.PerformLayout();
            this.tabProducts.ResumeLayout(false);
            this.tabPOS.ResumeLayout(false);
            this.tabPOS.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
