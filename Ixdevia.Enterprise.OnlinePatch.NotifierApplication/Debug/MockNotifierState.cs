/*
 * Stands in for the live notifier state when debugging: it needs no service connection and starts
 * directly in Server mode. It serves its own in-memory config, a fixed employee list and a fixed
 * PIN check, so the update manager, update and notification forms can be run on their own. The
 * constructor builds the update manager form first, then the notification manager and context
 * menu, and finally shows the menu. Every observable property change goes through
 * OnPropertyChanged, which redraws the update manager before raising PropertyChanged, so the form
 * must exist before any such setter runs. SetLanguage and ShowMainForm replace the form through
 * BuildUpdateManager, which keeps _updateManager pointing at the live window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using VersionExtensions = Ixdevia.Enterprise.OnlinePatch.VersionExtensions;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    /// <summary>
    /// The class implements the PIN and terminal storage interfaces itself, so the forms it creates
    /// receive this same object for those roles.
    /// </summary>
    public class MockNotifierState : INotifierState, IDisposable, IEmployeePinStorage, ITerminalStorage, INotifyPropertyChanged
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("NotifierApplication.MockNotifierState", "MockNotifier");

        /// <summary>
        /// ShowNewUpdateForm searches these in order, and the first product with a valid version is
        /// offered.
        /// </summary>
        private static readonly SupportedProduct[] ProductsToPrompt = { SupportedProduct.POS };
        /// <summary>
        /// HasUpgradeRights accepts only this alias, and only with the literal PIN "1111" checked
        /// there.
        /// </summary>
        private const string GoodUser = "HasAccess_PIN_1111";
        /// <summary>
        /// GetSortedEmployees lists this alias, but HasUpgradeRights rejects it for every PIN.
        /// </summary>
        private const string BadUser = "NoAccess_PIN_2222";
        private readonly NotificationManager _notificationManager;
        private readonly NotifierContextMenu _contextMenu;
        private readonly MockCommunicator _communicator;
        private UpgraderApplicationStatus _applicationStatus;
        private SupportedProduct _productToUpgrade;
        private FrmUpdateManager _updateManager;
        private string _currentUpgradeProgress;
        private long _downloadedBytes;
        private long _totalBytes;

        public MockNotifierState(IFileSystem disk, IClock clock)
        {
            // Only clock is checked; disk goes straight to the registry.
            if (clock == null) throw new ArgumentNullException("clock");
            Clock = clock;

            // Starts in Server mode instead of going through registration, so the screens open at
            // once.
            ServerMode = Mode.Server;
            MockConfig = new MockConfig(clock.LocalNow);
            OlpSystemSettings = new MockOlpSystemSettings();
            Registry = new OlpRegistry(disk);
            _communicator = new MockCommunicator(this, clock);
            // The form is built before the notification manager and context menu, and
            // OnPropertyChanged relies on it being non-null.
            _updateManager = BuildUpdateManager();
            _notificationManager = new NotificationManager(this, Registry);
            _contextMenu = new NotifierContextMenu(this);
            // Exit ends the whole process with code 0 without calling Dispose.
            _contextMenu.Exit += (sender, args) => Environment.Exit(0);

            _contextMenu.Refresh();
            _contextMenu.Show();
        }

        private FrmUpdateManager BuildUpdateManager()
        {
            // This object is passed three times: as the notifier state, as the terminal storage
            // and as the PIN storage.
            var updateManager = new FrmUpdateManager(this, OlpSystemSettings, _communicator, Registry, this, this);
            // The position is set before Show, so the form opens centred.
            updateManager.StartPosition = FormStartPosition.CenterScreen;
            // After Show, the window state is forced to Normal, made visible and activated, so it
            // comes up restored and in front, including on rebuilds from SetLanguage and
            // ShowMainForm.
            updateManager.Show();
            updateManager.WindowState = FormWindowState.Normal;
            updateManager.Visible = true;
            updateManager.Activate();
            return updateManager;
        }

        public IOlpRegistry Registry
        {
            get;
            private set;
        }

        public IClock Clock
        {
            get;
            private set;
        }
        
        public MockOlpSystemSettings OlpSystemSettings
        {
            get;
            private set;
        }
        
        public MockConfig MockConfig
        {
            get;
            private set;
        }

        public Mode ServerMode
        {
            get;
            set;
        }

        public IOlpConfig Config
        {
            get { return MockConfig; }
        }

        public IReadOnlyOlpConfig ReadOnlyConfig
        {
            get { return MockConfig; }
        }

        public IEmployeePinStorage PinStorage
        {
            get { return this; }
        }

        /// <summary>
        /// Raises an ApplicationStatus change without altering the value, so the form redraw and
        /// the listeners run; assigning the same value through the setter would return early.
        /// </summary>
        public void FakeUpdate()
        {
            OnPropertyChanged("ApplicationStatus");
        }

        public UpgraderApplicationStatus ApplicationStatus
        {
            get { return _applicationStatus; }
            set
            {
                // Equal values return early, so a no-op assignment fires neither the form redraw
                // nor the event.
                if (value == _applicationStatus)
                    return;
                _applicationStatus = value;
                OnPropertyChanged();
            }
        }

        public SupportedProduct ProductToUpgrade
        {
            get { return _productToUpgrade; }
            set
            {
                if (value == _productToUpgrade)
                    return;
                _productToUpgrade = value;
                OnPropertyChanged();
            }
        }

        public string CurrentUpgradeProgress
        {
            get
            {
                // Null or empty text reads back as a fixed placeholder. The setter compares the
                // raw field, so going from null to empty still counts as a change and raises the
                // event, even though the getter returns the same placeholder.
                return string.IsNullOrEmpty(_currentUpgradeProgress) ? "<UpgradeProgressMsg>" : _currentUpgradeProgress;
            }
            set
            {
                if (value == _currentUpgradeProgress)
                    return;
                _currentUpgradeProgress = value;
                OnPropertyChanged();
            }
        }

        public long DownloadedBytes
        {
            get { return _downloadedBytes; }
            set
            {
                if (value == _downloadedBytes)
                    return;
                _downloadedBytes = value;
                OnPropertyChanged();
            }
        }

        public long TotalBytes
        {
            get { return _totalBytes; }
            set
            {
                if (value == _totalBytes)
                    return;
                _totalBytes = value;
                OnPropertyChanged();
            }
        }

        public int ConnectedClients { get; set; }
        public int SunsetDays { get; set; }
        
        public int GetSunsetDays(UpgradePackageVersionType versionType, out DateTime sunsetDateTime)
        {
            // The sunset date is today's local date plus SunsetDays; for example, 3 gives the date
            // three days ahead and returns 3. versionType affects neither result.
            sunsetDateTime = DateTime.Today.AddDays(SunsetDays);
            return SunsetDays;
        }

        public void RefreshContextMenu() { _contextMenu.Refresh(); }
        
        public void ShowMainForm()
        {
            try
            {
                // A missing or disposed form is rebuilt, which also shows it; an existing one is
                // only made visible and brought to the front.
                if (_updateManager == null || _updateManager.IsDisposed)
                    _updateManager = BuildUpdateManager();
                else
                {
                    _updateManager.Visible = true;
                    _updateManager.Activate();
                }
            }
            catch (ObjectDisposedException) { }
        }

        public void ShowNewUpdateForm(bool alreadyDownloaded)
        {
            using (Log.DebugScoped("Showing update form (downloaded {0})", alreadyDownloaded))
            {
                // SENTINEL stays selected when no prompted product has a valid version.
                var availableProduct = SupportedProduct.SENTINEL;
                foreach (var productToPrompt in ProductsToPrompt)
                {
                    // alreadyDownloaded decides whether the downloaded or the available version of
                    // the config entry is checked.
                    var version = alreadyDownloaded 
                        ? Config[productToPrompt].Downloaded.ProductVersion 
                        : Config[productToPrompt].Available.ProductVersion;
                    if (!version.IsValid()) continue;
                    Log.Debug("Found version {0} of {1}", version, productToPrompt);
                    availableProduct = productToPrompt;
                    break;
                }

                var frmUpdate = new FrmNewUpdate(this, OlpSystemSettings, _communicator, this, alreadyDownloaded, availableProduct);
                // The call is modal and blocks until the form closes; the form is then disposed.
                frmUpdate.ShowDialog();
                frmUpdate.Dispose();
            }
        }

        public DialogResult ShowMessageBox(string message, MessageButtons buttons)
        {
            DialogResult result;
            switch (buttons)
            {
                case MessageButtons.YesNo:
                    result = MessageBox.Show(message, "Title", MessageBoxButtons.YesNo);
                    break;
                // Every value other than YesNo gets a single OK button.
                default:
                    result = MessageBox.Show(message, "Title", MessageBoxButtons.OK);
                    break;
            }

            return result;
        }

        public void ShowNotification(NotificationMessageCode code, SupportedProduct product)
        {
            _notificationManager.Show(code, product);
        }

        public void ShowUpgradeProgress(InstallProgressStatus progressCode, SupportedProduct product, Version version)
        {
            _notificationManager.ShowUpgradeProgress(progressCode, product, version);
        }

        public void SetState(UpgraderApplicationStatus state)
        {
            ApplicationStatus = state;
        }

        public void ClearConfig()
        {
            // A fresh config replaces the old one, and Config and ReadOnlyConfig both return the
            // new instance; the change is announced under the name Config.
            MockConfig = new MockConfig(Clock.LocalNow);
            OnPropertyChanged("Config");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string memberName = null)
        {
            // The update manager is redrawn before the event is raised, on every change. This
            // dereferences _updateManager, so it needs the form built in the constructor.
            _updateManager.ShowCurrentState();
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(memberName));
        }

        public void SetLanguage(string cultureName)
        {
            // An unknown culture name throws here, before any thread or UI state has changed.
            var culture = new CultureInfo(cultureName);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            Strings.SetLanguage(culture);
            _contextMenu.Refresh();
            // The open form is closed and a new one is built after the switch, so the new window
            // is created under the new culture and strings.
            _updateManager.Close();
            _updateManager = BuildUpdateManager();
            OnPropertyChanged("Language");
        }
        
        public int TotalClientTerminals { get; set; }

        public string TerminalName
        {
            get; 
            private set;
        }

        public string DatabaseFilePath
        {
            get; 
            private set;
        }
        
        public List<string> GetSortedEmployees()
        {
            return new List<string>{ GoodUser, BadUser };
        }

        public bool HasUpgradeRights(string pin, string alias)
        {
            // This returns true only for the GoodUser alias with PIN "1111"; BadUser, or any other
            // PIN, fails.
            return (alias == GoodUser && pin == "1111");
        }

        public void ShowUpgradeInitiated(SupportedProduct product, DateTime kickoffUtcTime)
        {
            _notificationManager.ShowUpgradeInitiated(product, kickoffUtcTime);
        }

        public void KillDbConnections()
        {
        }

        public bool IsTableExist(string tableName)
        {
            // Every table name is reported as absent.
            return false;
        }

        public void Dispose() { }
    }
}
