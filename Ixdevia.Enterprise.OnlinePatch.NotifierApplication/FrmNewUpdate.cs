/*
 * Shows a modal-style prompt for one pending update package and acts on the user's choice. On
 * load, the downloaded flag picks either the Downloaded or the Available package from the notifier
 * state's read-only config. One of two setup methods then fills in the version, size,
 * release-notes link and any mandatory deadline. That method disables the choice group when work
 * is already running or the version is not valid. On OK, "start now" asks the service communicator
 * to download or install, first requiring a valid PIN when security is enabled. "Remind after"
 * writes a new start time into the notifier's writable config. Every path that gets past the PIN
 * check stamps the settings' configuration-updated time before closing.
 */
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using TrayNotifierMessages = Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Properties.TrayNotifierMessages;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    public class FrmNewUpdate : Form
    {
        private readonly INotifierState _notification;
        private readonly IOlpSystemSettings _olpSystemSettings;
        private readonly IServiceCommunicator _communicator;
        private readonly IEmployeePinStorage _pinStorage;
        /// <summary>
        /// Not null-checked; passed unchanged to the communicator's download and install calls.
        /// </summary>
        private readonly SupportedProduct _productToPrompt;
        /// <summary>
        /// Decides which package is shown, the wording of the start radio button and whether OK
        /// downloads or installs.
        /// </summary>
        private readonly bool _alreadyDownloaded;
        private IContainer components;
        private Label lblUpdateStatus;
        private Label lblNewVersionString;
        private LinkLabel linkReleaseNotes;
        private Label lblNewVersion;
        private RadioButton rbStartNow;
        private RadioButton rbRemindAfter;
        private ComboBox cbDuration;
        private Button btnOk;
        private GroupBox grpboxStart;
        private Label lblHourString;
        private Label lblMandatory;
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("Notifier.FrmNewUpdate", "FrmNewUpdate");
        private Label lblSizeString;
        private Label lblSize;
   

        /// <summary>
        /// Only the four service dependencies are null-checked; the product and the flag are taken
        /// as given.
        /// </summary>
        public FrmNewUpdate(INotifierState notification, IOlpSystemSettings olpSystemSettings, IServiceCommunicator communicator, IEmployeePinStorage pinStorage, bool alreadyDownloaded, SupportedProduct product)
        {
            if (notification == null)
                throw new ArgumentNullException("notification");
            if (olpSystemSettings == null)
                throw new ArgumentNullException("OlpSystemSettings");
            if (communicator == null)
                throw new ArgumentNullException("communicator");
            if (pinStorage == null)
                throw new ArgumentNullException("pinStorage");
            _notification = notification;
            _olpSystemSettings = olpSystemSettings;
            _communicator = communicator;
            _pinStorage = pinStorage;
            _alreadyDownloaded = alreadyDownloaded;
            _productToPrompt = product;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;

            InitializeComponent();

            // Set the icon here rather then through designer code or the top left corner shows a bunk Winforms icon.
            Icon = Resources.Ixdevia;
        }

        private void linkReleaseNotes_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Marks the clicked link as visited so the label shows it in the visited colour.
            this.linkReleaseNotes.Links[this.linkReleaseNotes.Links.IndexOf(e.Link)].Visited = true;
            // LinkData is the release-notes value attached in the load handler.
            var link = e.Link.LinkData.ToString();

            // Only values starting with "www" or "http" go to Process.Start, which opens them with
            // the shell's default handler; any other text is ignored.
            if (link != null && (link.StartsWith("www") || link.StartsWith("http")))
            {
                Log.Info("NewUpdate: Opening release notes from {0}", link);
                Process.Start(link);
            }
        }

        private void frmNewUpdate_Load(object sender, EventArgs e)
        {
            Log.Debug("NewUpdate: Loading dialog");
            
            // All later UI setup reads from this one package, so both branches below see the same
            // version, size and status.
            var package = _alreadyDownloaded
                ? _notification.ReadOnlyConfig.Pos.Downloaded
                : _notification.ReadOnlyConfig.Pos.Available;
            var releaseNotes = package.ReleaseNotes;

            Text = Strings.Get("UpdateFormString");

            // Preselecting the first hour choice means SelectedItem is never null when OK reads
            // it.
            cbDuration.SelectedIndex = 0;
            btnOk.Text = Strings.Get("Ok");
            lblSizeString.Text = Strings.Get("Size");
            lblNewVersionString.Text = Strings.Get("Version");
            linkReleaseNotes.Text = Strings.Get("ReleaseNotes");
            lblHourString.Text = Strings.Get("Hour");
            rbRemindAfter.Text = Strings.Get("RemindAfter");
            grpboxStart.Text = Strings.Get("Wouldyouliketo");
            lblMandatory.Visible = false;
            // Positions are recomputed after the localized text is set, so the combo sits right
            // after the radio text and the hour label 5 pixels after the combo.
            cbDuration.Left = rbRemindAfter.Right;
            lblHourString.Left = cbDuration.Right + 5;

            rbStartNow.Select();
            rbStartNow.Text = _alreadyDownloaded ? Strings.Get("InstallNow") : Strings.Get("StartDownloading");
            linkReleaseNotes.Visible = !string.IsNullOrEmpty(releaseNotes);
            if (!string.IsNullOrEmpty(releaseNotes))
            {
                // The link covers the label from index 0, and its LinkData carries the
                // release-notes value read back in the click handler.
                linkReleaseNotes.Links.Add(0, releaseNotes.Length, releaseNotes);
            }
            
            if (!_alreadyDownloaded)
            {
                SetUiForDownload(package);
            }
            else
            {
                SetUiForInstall(package);
            }
            
            // Grows the form, never shrinks it, so the auto-sized status text fits with a 37 pixel
            // margin; a 420 pixel label forces a width of at least 457.
            int width = lblUpdateStatus.Width + 37;
            if (Width < width)
            {
                Width = width;
            }
        }

        private void SetUiForDownload(IReadOnlyOlpConfigPackage package)
        {
            var newVersion = package.ProductVersion ?? new Version(0, 0, 0, 0);
            lblNewVersion.Text = newVersion.ToString();
            
            // A size of zero skips the friendly-size text.
            long newSize = package.PackageFileSize;
            if (newSize != 0L)
            {
                lblSize.Text = Util.SizeToFriendlyString(newSize);
                lblSize.Visible = true;
                lblSizeString.Visible = true;
            }
            
            UpgraderApplicationStatus applicationStatus = _notification.ApplicationStatus;
            // A download already in progress disables the choices; OK then only disposes the
            // dialog.
            if (applicationStatus == UpgraderApplicationStatus.Downloading || applicationStatus == UpgraderApplicationStatus.Paused)
            {
                lblUpdateStatus.Text = Strings.Get("Downloading", Strings.ProductName(SupportedProduct.POS), newVersion);
                grpboxStart.Enabled = false;
            }
            else if (newVersion.IsValid())
            {
                // The deadline comes from the Available entry, matching the package shown in this
                // branch.
                var forceDate = _notification.ReadOnlyConfig.Pos[UpgradePackageVersionType.AvailableVersion].SunsetDateTime;
                if (package.PatchStatus == PatchStatusCode.Mandatory && forceDate != null)
                {
                    // The cast truncates toward zero: 36 hours left gives 1 day, while 20 hours
                    // left, or a deadline passed under a day ago, gives 0 and shows the time of
                    // day instead.
                    int dayDif = (int)(forceDate.Value - DateTime.Now).TotalDays;
                    lblMandatory.Visible = true;
                    lblMandatory.Text = dayDif == 0
                        ? Strings.Get("MandatoryInstallToday", forceDate.Value.ToShortTimeString())
                        : Strings.Get("MandatoryInstall", dayDif);
                }
                lblUpdateStatus.Text = Strings.Get("UpdateAvailable");
            }
            else
            {
                lblUpdateStatus.Text = Strings.Get("NoUpdate");
                grpboxStart.Enabled = false;
                // With nothing to offer, every package detail is hidden, leaving only the status
                // text.
                linkReleaseNotes.Visible = lblNewVersion.Visible = lblNewVersionString.Visible = lblSize.Visible = lblSizeString.Visible = false;
            }
        }
        
        private void SetUiForInstall(IReadOnlyOlpConfigPackage package)
        {
            var newVersion = package.ProductVersion ?? new Version(0, 0, 0, 0);
            
            // Size is never shown for an already downloaded package.
            lblSize.Visible = false;
            lblSizeString.Visible = false;

            UpgraderApplicationStatus applicationStatus = _notification.ApplicationStatus;
            
            // An upgrade in progress or being resumed disables the choices, just as an active
            // download does in the download branch.
            if (applicationStatus == UpgraderApplicationStatus.UpgradeInProgress || applicationStatus == UpgraderApplicationStatus.ResumingUpgrade)
            {
                lblUpdateStatus.Text = Strings.Get("Installing", newVersion);
                grpboxStart.Enabled = false;
            }
            else if (newVersion.IsValid())
            {
                // The deadline is read from the Downloaded entry, unlike the download branch.
                var forceDate = _notification.ReadOnlyConfig.Pos[UpgradePackageVersionType.DownloadedVersion].SunsetDateTime;
                if (package.PatchStatus == PatchStatusCode.Mandatory && forceDate != null)
                {
                    int dayDif = (int)(forceDate.Value - DateTime.Now).TotalDays;
                    lblMandatory.Visible = true;
                    lblMandatory.Text = dayDif == 0
                        ? Strings.Get("MandatoryInstallToday", forceDate.Value.ToShortTimeString())
                        : Strings.Get("MandatoryInstall", dayDif);
                }
                lblUpdateStatus.Text = Strings.Get("UpdateDownloaded");
                // The version label is filled only on this valid path, so the other paths keep the
                // designer's empty text.
                lblNewVersion.Text = newVersion.ToString();
            }
            else
            {
                lblUpdateStatus.Text = Strings.Get("NoDownloads");
                grpboxStart.Enabled = false;
                linkReleaseNotes.Visible = lblNewVersionString.Visible = lblNewVersion.Visible = false;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            using (Log.DebugScoped("OlpNotifier: NewUpdate: OK clicked"))
            {
                // A disabled group means there is no action to take, so the dialog is disposed
                // without touching config or settings.
                if (!grpboxStart.Enabled)
                {
                    Log.Debug("Controls disabled - exiting early");
                    Dispose();
                    return;
                }

                // The PIN is demanded only for the start-now choice; reminding needs no PIN.
                if (!rbRemindAfter.Checked && _olpSystemSettings.IsSecurityEnabled)
                {
                    var enterPinForm = new FrmEmployeePin(this._pinStorage) {StartPosition = FormStartPosition.CenterParent};
                    enterPinForm.ShowDialog(this);
                    enterPinForm.Dispose();
                    // A failed PIN closes the dialog before the cursor change, any action or the
                    // settings timestamp.
                    if (!enterPinForm.IsPinValid)
                    {
                        FrmMessage.Show(Strings.Get("InvalidPin"), MessageButtons.OK);
                        Close();
                        return;
                    }
                }
                
                // Restored to the default cursor only on the normal path below, just before
                // closing.
                Cursor = Cursors.WaitCursor;
                if (!_alreadyDownloaded)
                {
                    if (rbStartNow.Checked)
                    {
                        Log.Debug("NewUpdate: Trying to download update for {0}", _productToPrompt);
                        // A false return only shows a message; the timestamp below is still
                        // written.
                        if (!_communicator.TryDownloadUpdates(InputSignal.NoSignal, _productToPrompt))
                            FrmMessage.Show(Strings.Get("DownloadFailedToStart"), MessageButtons.OK);
                    }
                    else if (rbRemindAfter.Checked)
                    {
                        // The combo items are hour strings parsed with invariant culture, so "24"
                        // sets the reminder to now plus 24 hours.
                        int i = Convert.ToInt32(cbDuration.SelectedItem.ToString(), NumberFormatInfo.InvariantInfo);
                        DateTime nextRemindDownloadTime = DateTime.Now.AddHours(i);
                        _notification.Config.NextDownloadStartTime = nextRemindDownloadTime;
                        Log.Debug("NewUpdate: Set download time to {0}", nextRemindDownloadTime);
                    }
                }
                else
                {
                    if (rbStartNow.Checked)
                    {
                        Log.Debug("NewUpdate: Trying to install update for {0}", _productToPrompt);
                        if (!_communicator.TryInstallUpdates(_productToPrompt))
                            FrmMessage.Show(Strings.Get("InstallFailedToStart"), MessageButtons.OK);
                    }
                    else if (rbRemindAfter.Checked && !_notification.ReadOnlyConfig.AutoInstall)
                    {
                        int i = Convert.ToInt32(cbDuration.SelectedItem.ToString(), NumberFormatInfo.InvariantInfo);
                        var nextRemindInstallTime = DateTime.Now.AddHours(i);
                        _notification.Config.NextInstallStartTime = nextRemindInstallTime;
                        Log.Debug("NewUpdate: Set install time to {0}", nextRemindInstallTime);
                    }
                }
                // Written on every path that reaches here, whether the start call succeeded or
                // not.
                _olpSystemSettings.ConfigurationFileUpdatedDateTime = DateTime.Now;
                Cursor = Cursors.Default;
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Both radio buttons sit in the group box, so they are mutually exclusive
        /// and are disabled along with it. The duration list fixes the hour choices at 1, 2, 3, 4
        /// and 24. OK is the accept button, so Enter triggers it, and the form stays on top with a
        /// fixed border.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblUpdateStatus = new System.Windows.Forms.Label();
            this.lblNewVersionString = new System.Windows.Forms.Label();
            this.linkReleaseNotes = new System.Windows.Forms.LinkLabel();
            this.lblNewVersion = new System.Windows.Forms.Label();
            this.rbStartNow = new System.Windows.Forms.RadioButton();
            this.rbRemindAfter = new System.Windows.Forms.RadioButton();
            this.cbDuration = new System.Windows.Forms.ComboBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.grpboxStart = new System.Windows.Forms.GroupBox();
            this.lblHourString = new System.Windows.Forms.Label();
            this.lblMandatory = new System.Windows.Forms.Label();
            this.lblSizeString = new System.Windows.Forms.Label();
            this.lblSize = new System.Windows.Forms.Label();
            this.grpboxStart.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblUpdateStatus
            // 
            this.lblUpdateStatus.AutoEllipsis = true;
            this.lblUpdateStatus.AutoSize = true;
            this.lblUpdateStatus.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.lblUpdateStatus.Location = new System.Drawing.Point(13, 22);
            this.lblUpdateStatus.Name = "lblUpdateStatus";
            this.lblUpdateStatus.Size = new System.Drawing.Size(346, 16);
            this.lblUpdateStatus.TabIndex = 5;
            this.lblUpdateStatus.Text = "An update to Ixdevia is downloaded and ready to install:";
            // 
            // lblNewVersionString
            // 
            this.lblNewVersionString.AutoEllipsis = true;
            this.lblNewVersionString.AutoSize = true;
            this.lblNewVersionString.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.lblNewVersionString.Location = new System.Drawing.Point(13, 49);
            this.lblNewVersionString.Name = "lblNewVersionString";
            this.lblNewVersionString.Size = new System.Drawing.Size(84, 16);
            this.lblNewVersionString.TabIndex = 5;
            this.lblNewVersionString.Text = "New Version:";
            // 
            // linkReleaseNotes
            // 
            this.linkReleaseNotes.AutoEllipsis = true;
            this.linkReleaseNotes.AutoSize = true;
            this.linkReleaseNotes.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.linkReleaseNotes.LinkArea = new System.Windows.Forms.LinkArea(0, 0);
            this.linkReleaseNotes.Location = new System.Drawing.Point(296, 49);
            this.linkReleaseNotes.Name = "linkReleaseNotes";
            this.linkReleaseNotes.Size = new System.Drawing.Size(91, 16);
            this.linkReleaseNotes.TabIndex = 0;
            this.linkReleaseNotes.Text = "Release notes";
            this.linkReleaseNotes.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkReleaseNotes_LinkClicked);
            // 
            // lblNewVersion
            // 
            this.lblNewVersion.AutoEllipsis = true;
            this.lblNewVersion.AutoSize = true;
            this.lblNewVersion.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.lblNewVersion.Location = new System.Drawing.Point(70, 49);
            this.lblNewVersion.Name = "lblNewVersion";
            this.lblNewVersion.Size = new System.Drawing.Size(0, 16);
            this.lblNewVersion.TabIndex = 3;
            // 
            // rbStartNow
            // 
            this.rbStartNow.AutoSize = true;
            this.rbStartNow.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.rbStartNow.Location = new System.Drawing.Point(13, 24);
            this.rbStartNow.Name = "rbStartNow";
            this.rbStartNow.Size = new System.Drawing.Size(167, 20);
            this.rbStartNow.TabIndex = 0;
            this.rbStartNow.TabStop = true;
            this.rbStartNow.Text = TrayNotifierMessages.StartDownloading;
            this.rbStartNow.UseVisualStyleBackColor = true;
            // 
            // rbRemindAfter
            // 
            this.rbRemindAfter.AutoSize = true;
            this.rbRemindAfter.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.rbRemindAfter.Location = new System.Drawing.Point(13, 51);
            this.rbRemindAfter.Name = "rbRemindAfter";
            this.rbRemindAfter.Size = new System.Drawing.Size(154, 20);
            this.rbRemindAfter.TabIndex = 3;
            this.rbRemindAfter.TabStop = true;
            this.rbRemindAfter.Text = TrayNotifierMessages.RemindAfter;
            this.rbRemindAfter.UseVisualStyleBackColor = true;
            // 
            // cbDuration
            // 
            this.cbDuration.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDuration.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.cbDuration.FormattingEnabled = true;
            this.cbDuration.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "24"});
            this.cbDuration.Location = new System.Drawing.Point(173, 50);
            this.cbDuration.Name = "cbDuration";
            this.cbDuration.Size = new System.Drawing.Size(45, 24);
            this.cbDuration.TabIndex = 4;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles) (( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.AutoSize = true;
            this.btnOk.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.btnOk.Location = new System.Drawing.Point(312, 206);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(74, 26);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = TrayNotifierMessages.Ok;
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // grpboxStart
            // 
            this.grpboxStart.Anchor = ((System.Windows.Forms.AnchorStyles) (((( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpboxStart.Controls.Add(this.lblHourString);
            this.grpboxStart.Controls.Add(this.rbStartNow);
            this.grpboxStart.Controls.Add(this.rbRemindAfter);
            this.grpboxStart.Controls.Add(this.cbDuration);
            this.grpboxStart.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.grpboxStart.Location = new System.Drawing.Point(13, 82);
            this.grpboxStart.Name = "grpboxStart";
            this.grpboxStart.Size = new System.Drawing.Size(373, 85);
            this.grpboxStart.TabIndex = 1;
            this.grpboxStart.TabStop = false;
            this.grpboxStart.Text = "Would you like to";
            // 
            // lblHourString
            // 
            this.lblHourString.AutoSize = true;
            this.lblHourString.Location = new System.Drawing.Point(224, 55);
            this.lblHourString.Name = "lblHourString";
            this.lblHourString.Size = new System.Drawing.Size(48, 16);
            this.lblHourString.TabIndex = 8;
            this.lblHourString.Text = "hour(s)";
            // 
            // lblMandatory
            // 
            this.lblMandatory.Anchor = ((System.Windows.Forms.AnchorStyles) (( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblMandatory.AutoSize = true;
            this.lblMandatory.Location = new System.Drawing.Point(13, 185);
            this.lblMandatory.MaximumSize = new System.Drawing.Size(275, 50);
            this.lblMandatory.Name = "lblMandatory";
            this.lblMandatory.Size = new System.Drawing.Size(256, 32);
            this.lblMandatory.TabIndex = 6;
            this.lblMandatory.Text = "This version is mandatory and needs to be downloaded before {0}";
            // 
            // lblSizeString
            // 
            this.lblSizeString.AutoSize = true;
            this.lblSizeString.Location = new System.Drawing.Point(159, 49);
            this.lblSizeString.Name = "lblSizeString";
            this.lblSizeString.Size = new System.Drawing.Size(0, 16);
            this.lblSizeString.TabIndex = 7;

            // 
            // lblSize
            // 
            this.lblSize.AutoSize = true;
            this.lblSize.Location = new System.Drawing.Point(199, 49);
            this.lblSize.Name = "lblSize";
            this.lblSize.Size = new System.Drawing.Size(34, 16);
            this.lblSize.TabIndex = 8;
            this.lblSize.Text = "Size";
          
            // 
            // FrmNewUpdate
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(397, 244);
            this.Controls.Add(this.lblSize);
            this.Controls.Add(this.lblSizeString);
            this.Controls.Add(this.lblMandatory);
            this.Controls.Add(this.grpboxStart);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lblNewVersion);
            this.Controls.Add(this.linkReleaseNotes);
            this.Controls.Add(this.lblNewVersionString);
            this.Controls.Add(this.lblUpdateStatus);
            this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) ( 0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmNewUpdate";
            this.Text = "Ixdevia - New update available";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.frmNewUpdate_Load);
         this.grpboxStart.ResumeLayout(false);
            this.grpboxStart.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
