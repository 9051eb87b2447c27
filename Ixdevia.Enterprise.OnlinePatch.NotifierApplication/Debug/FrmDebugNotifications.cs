/*
 * Lets a tester preview notifier messages and upgrade-progress screens on demand for the product
 * chosen in the combo box. Nearly every button handler funnels into Notify or ShowProgress, which
 * read the current selection and pass it, with a message code or progress status, to the shared
 * MockNotifierState. The upgrade-initiated handler works out its own effective time. The two
 * Normal variants briefly overwrite the mock registry's upgrade status around the call. The
 * registration-failed button skips the mock and shows a message box directly.
 */
using System;
using System.Linq;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    public partial class FrmDebugNotifications : System.Windows.Forms.Form
    {
        /// <summary>
        /// Every preview is routed through this mock state. It is supplied by the caller and never
        /// replaced.
        /// </summary>
        private readonly MockNotifierState _mock;

        public FrmDebugNotifications(MockNotifierState mock)
        {
            // Rejecting null here means no handler needs its own check on _mock.
            if (mock == null)
            {
                throw new ArgumentNullException("mock");   
            }
            _mock = mock;
            // The combo box exists only after InitializeComponent, so it must be filled after this
            // call.
            InitializeComponent();

            // The items are the enum values themselves, so the Product property can cast
            // SelectedItem straight back.
            var products = Enum.GetValues(typeof (SupportedProduct)).Cast<SupportedProduct>();
            foreach (SupportedProduct product in products)
            {
                cbProduct.Items.Add(product);
            }
            // Selecting the first value up front gives Product a selection to cast before the
            // tester picks anything.
            cbProduct.SelectedIndex = 0;
        }

        /// <summary>
        /// This is read on every click, so a new combo box choice applies to the next preview
        /// without any other state.
        /// </summary>
        private SupportedProduct Product
        {
            get { return (SupportedProduct) cbProduct.SelectedItem; }
        }

        private void Notify(NotificationMessageCode code)
        {
            _mock.ShowNotification(code, Product);
        }

        private void ShowProgress(InstallProgressStatus progress)
        {
            // Every progress preview reports the same fixed version, so only the status and
            // product vary between buttons.
            _mock.ShowUpgradeProgress(progress, Product, new Version(8,1,9,2)); 
        }

        private void btnWelcome_Click(object sender, EventArgs e)
        {
            Notify(NotificationMessageCode.Welcome);
        }

        private void btnDownloadAvail_Click(object sender, EventArgs e)
        {
            Notify(NotificationMessageCode.DownloadAvailable);
        }

        private void btnInstallAvail_Click(object sender, EventArgs e)
        {
            Notify(NotificationMessageCode.InstallAvailable);
        }

        private void btnInstallComplete_Click(object sender, EventArgs e)
        {
            Notify(NotificationMessageCode.InstallComplete);
        }

        private void btnUpgradeInProgress_Click(object sender, EventArgs e)
        {
            Notify(NotificationMessageCode.UpgradeInProgress);
        }

        private void btnUpgradeInitiated_Click(object sender, EventArgs e)
        {
            // Only POS gets the shutdown grace period added. For example, with a grace period
            // of 15 minutes and UtcNow at 10:00, the effective time is 10:15; other products use
            // 10:00.
            var effectiveTimeUtc = Product == SupportedProduct.POS
                ? _mock.Clock.UtcNow.AddMinutes(_mock.ReadOnlyConfig.ShutdownGracePeriodMinutes)
                : _mock.Clock.UtcNow;
            _mock.ShowUpgradeInitiated(Product, effectiveTimeUtc);
        }

        private void btnUpgradeProgress_Click(object sender, EventArgs e)
        {
            Notify(NotificationMessageCode.ShowUpgradeProgress);
        }


        private void btnProgressFailed_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.UpgradeFailed);
        }

        private void btnProgressInit_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.UpgradeInitialising);
        }

        private void btnProgressPrepareSql_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.PreparingToInstallSql);
        }

        private void btnProgressRemoveSql_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.RemoveOldSqlInstance);
        }

        private void btnProgressInstallSql_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.InstallNewSqlInstance);
        }

        private void btnProgressRemovePrev_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.RemovePrevious);
        }

        private void btnProgressUpgradeApp_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.UpgradeApplication);
        }

        private void btnProgressDb_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.UpgradeDatabase);
        }

        private void btnProgressRegister_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.RegisterComponent);
        }

        private void btnProgressStartServices_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.StartServices);
        }

        private void btnProgressFinalise_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.FinalizeUpgrade);
        }

        private void btnProgressComplete_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.UpgradeComplete);
        }

        private void btnProgressNormal_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.Normal);
        }

        private void btnProgressPendingRestart_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.PendingRestarts);
        }

        private void btnProgressFailedCheck_Click(object sender, EventArgs e)
        {
            ShowProgress(InstallProgressStatus.FailedMinimumCheck);
        }

        private void btnNormalInProgress_Click(object sender, EventArgs e)
        {
            // The real status is saved here and swapped only for the duration of the ShowProgress
            // call. It is then put back, so later previews see the original value.
            var status = _mock.Registry.UpgradeStatus;
            _mock.Registry.UpgradeStatus = UpgraderApplicationStatus.UpgradeInProgress;
            ShowProgress(InstallProgressStatus.Normal);
            _mock.Registry.UpgradeStatus = status;
        }

        private void btnNormalFailed_Click(object sender, EventArgs e)
        {
            // This follows the same save, override and restore pattern as the in-progress variant,
            // using the failed status.
            var status = _mock.Registry.UpgradeStatus;
            _mock.Registry.UpgradeStatus = UpgraderApplicationStatus.UpgradeFailed;
            ShowProgress(InstallProgressStatus.Normal);
            _mock.Registry.UpgradeStatus = status;
        }

        private void btnRegistrationFailed_Click(object sender, EventArgs e)
        {
            // This goes straight to FrmMessage with the localised string, ignoring both the mock
            // and the selected product.
            FrmMessage.Show(Strings.Get("RegistrationFailed"), MessageButtons.OK);
        }
    }
}
