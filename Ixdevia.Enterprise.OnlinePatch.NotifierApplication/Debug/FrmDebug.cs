/*
 * Serves as a debugging console for a notifier state: it prints general info, configuration,
 * settings and per-product details into a coloured rich-text log, and runs typed commands through
 * a CommandParser that writes back through this form's WriteLine. When the state passed in is a
 * MockNotifierState, the right-hand controls and menus write straight into that mock to simulate
 * statuses, clients, byte counts, languages and sunset deadlines, mostly followed by FakeUpdate.
 * With any other state the Load handler disables those controls, leaving only the print buttons,
 * the grace-period box, always-on-top and the command box. Every change the mock reports bumps a
 * counter shown in a label, marshalled onto the UI thread.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    public partial class FrmDebug : Form, IConsoleOutput
    {
        /// <summary>
        /// Null unless the state given to the constructor is a MockNotifierState; every simulation
        /// handler checks this first and does nothing when it is null.
        /// </summary>
        private readonly MockNotifierState _mock;
        private readonly INotifierState _notification;
        private readonly IOlpSystemSettings _systemSettings;

        /// <summary>
        /// Every product except SENTINEL, used as the product combo's data source; SENTINEL is kept
        /// out because SetInProgress uses it to mean no product.
        /// </summary>
        private readonly SupportedProduct[] _products;
        private readonly UpgraderApplicationStatus[] _states;
        private readonly CommandParser<INotifierState> _parser;

        /// <summary>
        /// Number of property changes the mock has reported, shown by UpdateCount.
        /// </summary>
        private int _updateCount;

        /// <summary>
        /// Both arguments are required and throw ArgumentNullException when null; the commands
        /// registered here capture this form, so command output lands in rtbLog.
        /// </summary>
        public FrmDebug(INotifierState notification, IOlpSystemSettings systemSettings)
        {
            if (notification == null)
                throw new ArgumentNullException("notification");
            if (systemSettings == null)
                throw new ArgumentNullException("systemSettings");

            _notification = notification;
            _systemSettings = systemSettings;

            // OfType both casts and filters the untyped array that Enum.GetValues returns, giving
            // a typed array suitable as a combo box data source.
            _states = Enum.GetValues(typeof(UpgraderApplicationStatus)).OfType<UpgraderApplicationStatus>().ToArray();
            _products = Enum.GetValues(typeof(SupportedProduct)).OfType<SupportedProduct>().Where(x=>x!= SupportedProduct.SENTINEL).ToArray();
            _mock = notification as MockNotifierState;

            // The parser gets this form as its IConsoleOutput, so HelpCommand, DebugCommands and
            // the ad-hoc handlers all print through WriteLine.
            _parser = new CommandParser<INotifierState>(notification, this);

            // The handler ignores which property changed; any change increments the counter once.
            if (_mock != null)
                _mock.PropertyChanged += (sender, args) => UpdateCount();

            InitializeComponent();

            #region Add commands

            // HELP
            _parser.AddCommand(new HelpCommand<INotifierState>(_parser));

            // CLS
            _parser.AddCommand(new AdHocCommand<INotifierState>("cls", "clear")
            {
                Description = "Clear the log history",
                Handler = (output, getter, notifierState) =>
                {
                    // Rich text box
                    rtbLog.Clear();
                }
            });

            // EXIT
            _parser.AddCommand(new AdHocCommand<INotifierState>("exit", "quit")
            {
                Description = "Shuts down the OLP notifier",
                Handler = (output, getter, notifierState) => Environment.Exit(0)
            });

            // GENERAL
            _parser.AddCommand(new AdHocCommand<INotifierState>("general")
            {
                Description = "Show general configuration info",
                Handler = DebugCommands.PrintGeneralInfo
            });

            // SETTINGS
            _parser.AddCommand(new AdHocCommand<INotifierState>("settings")
            {
                Description = "Show settings",
                Handler = (output, getter, state) => DebugCommands.PrintSettings(output, _systemSettings)
            });

            // PRODUCT
            _parser.AddCommand(new AdHocCommand<INotifierState>("product", "p")
            {
                Description = "Show config for a particular product",
                Handler = (output, getter, state) =>
                {
                    var product = getter.EnumArg<SupportedProduct>("product", x => (SupportedProduct) x);
                    DebugCommands.AppendProdInfo(output, state, product);
                }
            });

            // SUNSET
            _parser.AddCommand(new AdHocCommand<INotifierState>("sunset")
            {
                Usage = "<Product> <Date/Time>",
                Description = "Overrides the sunset date-time for a mandatory update. Date should be"
                              + " formatted like yyyy-MM-dd HH:mm:ss, e.g. 2024-03-14 13:20:00.",
                Handler = (output, getter, state) =>
                {
                    // The date is required; a missing or unknown product or a missing date is left
                    // to the getter to report.
                    var product = getter.EnumArg<SupportedProduct>("product", x => (SupportedProduct) x);
                    var date = getter.Arg("date");
                    // The time may come as a separate optional argument and is joined back with a
                    // space, e.g. "2024-03-14" plus "13:20:00" becomes "2024-03-14 13:20:00"; with
                    // no time, the date alone fails the exact format below and the command throws.
                    var time = getter.Optional();
                    if (!string.IsNullOrEmpty(time))
                        date = date + " " + time;

                    DateTime setDate;
                    // Exact parsing with the invariant culture means the machine's regional
                    // settings never change how the text is read, and seconds are required.
                    if (!DateTime.TryParseExact(date, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out setDate))
                        throw new ConsoleCommandException("Could not parse date \"{0}\"".F(date));

                    // Only the downloaded entry of the product's config receives the new sunset;
                    // the available entry keeps its own value.
                    var configManager = state.Config[product];
                    var downloaded = configManager.Downloaded;
                    downloaded.SunsetDateTime = setDate;

                    // The confirmation shows only the date part, so a changed time of day is not
                    // visible in the echo.
                    WriteLine("Set sunset date for {0} to {1:yyyy-MM-dd}", product, setDate);
                }
            });

            #endregion
        }

        /// <summary>
        /// The window title shows the executable's version and revision from VersionUtil.
        /// </summary>
        private void FrmDebug_Load(object sender, EventArgs e)
        {
            Text = "{0} ({1})".F(VersionUtil.GetExeVersion(), VersionUtil.GetExeRevision());

            // The form must be shown with an Owner, since both this line and the always-on-top
            // checkbox read and write the owner's TopMost.
            chkAlwaysOnTop.Checked = Owner.TopMost;
            chkSecurity.Checked = _systemSettings.IsSecurityEnabled;
            chkEnterprise.Checked = _systemSettings.IsHosControlledSite;
            // Assigning a data source selects the first item and raises SelectedIndexChanged, so
            // with a mock the first state and first product are pushed into it right away.
            cbState.DataSource = _states;
            cbProduct.DataSource = _products;
            // This also raises ValueChanged, which writes the same value back into the state's
            // Config. The control keeps its default 0 to 100 range, so the configured value must
            // lie within it.
            numericGraceMinutes.Value = _notification.ReadOnlyConfig.ShutdownGracePeriodMinutes;

            // With a mock all controls stay live; otherwise the chained assignment below disables
            // every control that only acts on a mock.
            if (_mock != null)
                return;

            setInstallInProgressToolStripMenuItem.Enabled = chkSecurity.Enabled = chkEnterprise.Enabled = chkClientsUpToDate.Enabled = cbProduct.Enabled = cbState.Enabled = txtProgressMsg.Enabled = tbDown.Enabled = tbTotal.Enabled
                = btnAddClient.Enabled = btnAvail.Enabled = btnAvailNotes.Enabled
                = btnClearConfig.Enabled = btnDisconnectClients.Enabled = btnDown.Enabled = btnDownNotes.Enabled
                = btnRemoveDownloads.Enabled = btnSetClient.Enabled = btnNotifications.Enabled = btnAvailNorm.Enabled = btnAvailHigh.Enabled = btnAvailMand.Enabled
                = btnDownNorm.Enabled = btnDownHigh.Enabled = btnDownMand.Enabled = false;
        }

        private void btnGeneral_Click(object sender, EventArgs e)
        {
            DebugCommands.PrintGeneralInfo(this, ParameterGetter.Empty, _notification);
        }

        private void btnConf_Click(object sender, EventArgs e)
        {
            DebugCommands.PrintConfig(this, ParameterGetter.Empty, _notification);
        }

        private void btnPos_Click(object sender, EventArgs e)
        {
            DebugCommands.AppendProdInfo(this, _notification, SupportedProduct.POS);
        }

        private void btnOlp_Click(object sender, EventArgs e)
        {
            DebugCommands.AppendProdInfo(this, _notification, SupportedProduct.UpgradeService);
        }

        private void btnBackup_Click(object sender, EventArgs e)
        {
            DebugCommands.AppendProdInfo(this, _notification, SupportedProduct.OnlineBackup);
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            DebugCommands.PrintSettings(this, _systemSettings);
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            rtbLog.Clear();
        }

        /// <summary>
        /// May be called from whatever thread raises the mock's PropertyChanged.
        /// </summary>
        private void UpdateCount()
        {
            // Off the UI thread the method re-enters itself through Invoke, which blocks until the
            // label is updated on the thread that owns the controls.
            if (rtbLog.InvokeRequired)
            {
                var d = new Action(UpdateCount);
                Invoke(d);
                return;
            }

            // Post-increment shows the count before adding one, so the first change displays 0,
            // the second 1, and so on.
            lblUpdateCount.Text = "State updates: {0}".F(_updateCount++);
        }

        #region IConsoleOutput

        /// <summary>
        /// Implements the console output used by the parser and DebugCommands; each call appends
        /// one line in the Verbose colour.
        /// </summary>
        public void WriteLine(string format, params object[] args)
        {
            AppendText(format + Environment.NewLine, args);
        }

        #endregion

        #region UI Auxiliary Methods

        private void AppendText(string text, params object[] args)
        {
            AppendText(LogLevel.Verbose, text, args);
        }

        /// <summary>
        /// Formats the text, moves to the UI thread when needed, and appends it at the end of the
        /// log in a colour chosen by level.
        /// </summary>
        private void AppendText(LogLevel type, string text, params object[] args)
        {
            // Null or empty text is dropped before any formatting or thread switch.
            if (string.IsNullOrEmpty(text))
                return;

            // Without arguments the text is used as-is, so braces in a plain message are not
            // treated as format items.
            if (args != null && args.Length > 0)
                text = text.F(args);

            if (rtbLog.InvokeRequired)
            {
                var d = new AppendTextCallback(AppendText);
                // The text is already formatted here, so it is passed with null args to stop the
                // re-entered call from formatting it a second time.
                Invoke(d, new object[] { type, text, null });
                return;
            }

            // The log may already be disposed when a late call arrives during shutdown; such text
            // is discarded.
            if (rtbLog.IsDisposed)
                return;

            // With the caret at the end and nothing selected, the colour set below applies only to
            // the text inserted next, not to earlier lines.
            rtbLog.SelectionStart = rtbLog.TextLength;

            switch (type)
            {
                case LogLevel.Verbose:
                    rtbLog.SelectionColor = Color.Black;
                    break;
                case LogLevel.Error:
                    rtbLog.SelectionColor = Color.Red;
                    break;
                case LogLevel.Info:
                    rtbLog.SelectionColor = Color.Blue;
                    break;
                case LogLevel.Warn:
                    rtbLog.SelectionColor = Color.DarkOrange;
                    break;
            }

            // Replacing the empty selection inserts the text at the end; scrolling then keeps the
            // newest line in view.
            rtbLog.SelectedText = text;
            rtbLog.ScrollToCaret();
        }

        private delegate void AppendTextCallback(LogLevel type, string text, params object[] args);

        private enum LogLevel
        {
            Verbose,
            Info,
            Warn,
            Error
        }

        #endregion
        
        /// <summary>
        /// The checkbox handlers change the mock's system settings only and, unlike most handlers,
        /// do not call FakeUpdate.
        /// </summary>
        private void chkSecurity_CheckedChanged(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.OlpSystemSettings.IsSecurityEnabled = chkSecurity.Checked;
        }

        private void chkEnterprise_CheckedChanged(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.OlpSystemSettings.IsHosControlledSite = chkEnterprise.Checked;
        }

        /// <summary>
        /// The track bar spans 0 to int.MaxValue, and its raw position becomes the mock's
        /// downloaded byte count.
        /// </summary>
        private void tbDown_Scroll(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.DownloadedBytes = tbDown.Value;
        }

        private void tbTotal_Scroll(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.TotalBytes = tbTotal.Value;
        }

        private void cbState_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.ApplicationStatus = (UpgraderApplicationStatus)cbState.SelectedItem;
        }

        private void cbProduct_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.ProductToUpgrade = (SupportedProduct)cbProduct.SelectedItem;
        }

        private void txtProgressMsg_TextChanged(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.CurrentUpgradeProgress = txtProgressMsg.Text;
        }

        /// <summary>
        /// Without a mock this clears the real state's POS available and downloaded entries; with a
        /// mock it clears the whole config entry of the selected product.
        /// </summary>
        private void btnClearV_Click(object sender, EventArgs e)
        {
            if (_mock == null)
            {
                _notification.Config.Pos.Available.Clear();
                _notification.Config.Pos.Downloaded.Clear();
                return;
            }

            // A product value of zero or below is skipped, as in the other per-product handlers.
            if (_mock.ProductToUpgrade <= 0)
                return;

            ((MockConfig.MockConfigProduct)_mock.MockConfig[_mock.ProductToUpgrade]).Clear();

            _mock.FakeUpdate();
        }

        private void btnAvail_Click(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            if (_mock.ProductToUpgrade <= 0)
                return;

            // The Available/Downloaded buttons differ only in this flag: false here, true for the
            // buttons labelled "w/ Notes".
            ((MockConfig.MockConfigPackage)_mock.MockConfig[_mock.ProductToUpgrade].Available).Set(false);
            _mock.FakeUpdate();
        }

        private void btnAvailNotes_Click(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            if (_mock.ProductToUpgrade <= 0)
                return;

            ((MockConfig.MockConfigPackage)_mock.MockConfig[_mock.ProductToUpgrade].Available).Set(true);

            _mock.FakeUpdate();
        }

        private void btnDown_Click(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            if (_mock.ProductToUpgrade <= 0)
                return;

            ((MockConfig.MockConfigPackage)_mock.MockConfig[_mock.ProductToUpgrade].Downloaded).Set(false);
            _mock.FakeUpdate();
        }

        private void btnDownNotes_Click(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            if (_mock.ProductToUpgrade <= 0)
                return;

            ((MockConfig.MockConfigPackage)_mock.MockConfig[_mock.ProductToUpgrade].Downloaded).Set(true);
            _mock.FakeUpdate();
        }

        private void btnSetClient_Click(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            if (_mock.ProductToUpgrade <= 0)
                return;

            ((MockConfig.MockConfigPackage)_mock.MockConfig[_mock.ProductToUpgrade].Client).Set(true);
            _mock.FakeUpdate();
        }

        /// <summary>
        /// Adding a client raises both counters, while clearing clients zeroes only the connected
        /// count, so the terminal total keeps growing across clicks.
        /// </summary>
        private void btnAddClient_Click(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.ConnectedClients++;
            _mock.TotalClientTerminals++;
            _mock.FakeUpdate();
        }

        private void btnDisconnectClients_Click(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.ConnectedClients = 0;
            _mock.FakeUpdate();
        }

        private void btnClearConfig_Click(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            _mock.ClearConfig();
        }

        private void btnRemoveDownloads_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Only the mock switches language; with a real state the menu items do nothing.
        /// </summary>
        private void SetLanguage(string cultureName)
        {
            if (_mock == null)
                return;

            _mock.SetLanguage(cultureName);
        }

        private void deDEToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("de-DE");
        }

        private void enAUToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("en-AU");
        }

        private void enCAToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("en-CA");
        }

        private void enGBToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("en-GB");
        }

        private void enUSToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("en-US");
        }

        private void esESToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("es-ES");
        }

        private void frBEToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("fr-BE");
        }

        private void frFRToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("fr-FR");
        }

        private void frCAToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("fr-CA");
        }

        private void nlBEToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetLanguage("nl-BE");
        }

        /// <summary>
        /// Sets exactly one product's installation-in-progress flag and clears the other two;
        /// passing any other product, as the "None" item does with SENTINEL, clears all three.
        /// </summary>
        private void SetInProgress(SupportedProduct product)
        {
            if (_mock == null)
                return;

            _mock.Config.Pos.InstallationInProgress = product == SupportedProduct.POS;
            _mock.Config.UpgradeService.InstallationInProgress = product == SupportedProduct.UpgradeService;
            _mock.Config.OnlineBackup.InstallationInProgress = product == SupportedProduct.OnlineBackup;
            _mock.FakeUpdate();
        }

        private void posInProgressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetInProgress(SupportedProduct.POS);
        }

        private void olpInProgressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetInProgress(SupportedProduct.UpgradeService);
        }

        private void onlineBackupInProgressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetInProgress(SupportedProduct.OnlineBackup);
        }

        private void noneInProgressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetInProgress(SupportedProduct.SENTINEL);
        }

        /// <summary>
        /// Works on the product chosen in the product combo and sets the sunset relative to the
        /// current local time, so 0 hours means now.
        /// </summary>
        private void SetAvailableStatus(PatchStatusCode status, int sunsetHours)
        {
            var available = _mock.MockConfig[_mock.ProductToUpgrade].Available;
            available.PatchStatus = status;
            available.SunsetDateTime = DateTime.Now.AddHours(sunsetHours);
            _mock.FakeUpdate();
        }

        private void SetDownloadedStatus(PatchStatusCode status, int sunsetHours)
        {
            var downloaded = _mock.MockConfig[_mock.ProductToUpgrade].Downloaded;
            downloaded.PatchStatus = status;
            downloaded.SunsetDateTime = DateTime.Now.AddHours(sunsetHours);
            _mock.FakeUpdate();
        }

        private void btnAvailNorm_Click(object sender, EventArgs e)
        {
            SetAvailableStatus(PatchStatusCode.Normal, 0);
        }

        private void btnDownNorm_Click(object sender, EventArgs e)
        {
            SetDownloadedStatus(PatchStatusCode.Normal, 0);
        }

        private void btnAvailHigh_Click(object sender, EventArgs e)
        {
            SetAvailableStatus(PatchStatusCode.High, 0);
        }

        private void btnDownHigh_Click(object sender, EventArgs e)
        {
            SetDownloadedStatus(PatchStatusCode.High, 0);
        }

        private void btnAvailMand_Click(object sender, EventArgs e)
        {
            var three = MessageBox.Show(this, "Sunset days: Yes = 3, No = 0 (today)", "Sunset Period", MessageBoxButtons.YesNo) == DialogResult.Yes;
            SetAvailableStatus(PatchStatusCode.Mandatory, three ? 72 : 0);
        }

        private void btnDownMand_Click(object sender, EventArgs e)
        {
            var three = MessageBox.Show(this, "Sunset days: Yes = 3, No = 0 (today)", "Sunset Period", MessageBoxButtons.YesNo) == DialogResult.Yes;
            SetDownloadedStatus(PatchStatusCode.Mandatory, three ? 72 : 0);
        }

        /// <summary>
        /// The notifications window is non-modal and gets the same mock, so it can stay open while
        /// this form changes the mock.
        /// </summary>
        private void btnNotifications_Click(object sender, EventArgs e)
        {
            if (_mock == null)
                return;
            var form = new FrmDebugNotifications(_mock);
            form.Show();
        }

        private void chkClientsUpToDate_CheckedChanged(object sender, EventArgs e)
        {
            if (_mock == null)
                return;

            // Switches the POS client version in the mock between two fixed versions depending on
            // the checkbox.
            _mock.Config.Pos.Client.ProductVersion = chkClientsUpToDate.Checked ? new Version(8, 1, 5, 6) : new Version(8, 1, 4, 6);
        }

        /// <summary>
        /// This handler has no mock check, so it also writes the grace period into a real state's
        /// config.
        /// </summary>
        private void numericGraceMinutes_ValueChanged(object sender, EventArgs e)
        {
            _notification.Config.ShutdownGracePeriodMinutes = (int) numericGraceMinutes.Value;
        }

        private void chkAlwaysOnTop_CheckedChanged(object sender, EventArgs e)
        {
            Owner.TopMost = chkAlwaysOnTop.Checked;
        }

        /// <summary>
        /// Runs on key release; only Return triggers a command.
        /// </summary>
        private void txtCommand_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
                return;

            // Surrounding whitespace is trimmed; a blank line runs nothing and leaves the box as
            // it is.
            var command = txtCommand.Text.Trim();
            if (command.Length != 0)
            {
                _parser.HandleCommand(command);
                txtCommand.Text = "";
            }

            // Marking the key handled covers both a run command and a blank line.
            e.Handled = true;
        }
    }
}
