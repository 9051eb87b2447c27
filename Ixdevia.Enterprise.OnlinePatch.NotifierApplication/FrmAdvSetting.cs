/*
 * Shows a dialog that reads the update mode, the check, download and install times and the
 * terminal rollout flag from the notifier's read-only configuration, and writes them to its
 * writable configuration when OK is pressed. On load it localises the texts, lines the time
 * pickers up past the widest label text, and shows the current settings unless the stored check
 * time is DateTime.MinValue, in which case every setting control stays disabled. Two properties
 * convert between the stored flags and the four radio buttons. Every radio button change runs
 * UpdateControls, which enables the pickers and relabels them for the chosen mode. Saving also
 * records the configuration update time and refreshes the tray context menu.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Properties;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    /// <summary>
    /// This form displays advanced settings
    /// that can be configured.
    /// </summary>
    public class FrmAdvSetting : Form
    {
        /// <summary>
        /// Shared by all instances; traces loading, cancelling, radio selections and the save
        /// scope.
        /// </summary>
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("Notifier.FrmAdvSetting", "FrmAdvSetting");

        private IContainer components;
        private RadioButton rbNoCheck;
        private RadioButton rbAutoDownload;
        private RadioButton rbAutoCheck;
        private Button btnOK;
        private Button btnCancel;
        private Label lblInstallAt;
        private Label lblDownloadAt;
        private Label lblCheckAt;
        private CheckBox chkAutoTerminalRollout;
        private GroupBox grpboxTime;
        /// <summary>
        /// Internal rather than private, so other code in the same assembly can reach this group
        /// box.
        /// </summary>
        internal GroupBox grpboxConfiguration;
        private DateTimePicker dtInstallTime;
        private DateTimePicker dtDownloadTime;
        private DateTimePicker dtCheckTime;
        private RadioButton rbAutoInstall;

        /// <summary>
        /// Indicate the local notification state.
        /// </summary>
        private readonly INotifierState _notification;
         /// <summary>
         /// Gives IsHosControlledSite, which hides auto install and can lock every control, and
         /// receives the configuration update timestamp when settings are saved.
         /// </summary>
         private readonly IOlpSystemSettings _olpSystemSettings;

        /// <summary>
        /// Advanced Settings constructor.
        /// </summary>
        /// <param name="notification">The notification state.</param>
         /// <param name="olpSystemSettings">The OLP System Settings object.</param>
        public FrmAdvSetting(INotifierState notification, IOlpSystemSettings olpSystemSettings)
        {
             // Both dependencies are checked before the controls are built, so the Load handler
             // and UpdateControls, which dereference them, never meet a null.
             if (notification == null) throw new ArgumentNullException("notification");
            if (olpSystemSettings == null) throw new ArgumentNullException("olpSystemSettings");

            _notification = notification;
           _olpSystemSettings = olpSystemSettings;

             // Builds the controls and attaches the CheckedChanged, Click and Load handlers before
             // the icon is set.
             InitializeComponent();
            Icon = Resources.Ixdevia;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the component container is disposed here; the controls are released by the base
            // Form disposal.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls of the form.
        /// </summary>
        private void InitializeComponent()
        {
            grpboxConfiguration = new GroupBox();
            rbAutoInstall = new RadioButton();
            grpboxTime = new GroupBox();
            dtInstallTime = new DateTimePicker();
            dtDownloadTime = new DateTimePicker();
            dtCheckTime = new DateTimePicker();
            lblCheckAt = new Label();
            lblInstallAt = new Label();
            lblDownloadAt = new Label();
            chkAutoTerminalRollout = new CheckBox();
            rbNoCheck = new RadioButton();
            rbAutoDownload = new RadioButton();
            rbAutoCheck = new RadioButton();
            btnOK = new Button();
            btnCancel = new Button();
            grpboxConfiguration.SuspendLayout();
            grpboxTime.SuspendLayout();
            SuspendLayout();
            //
            // grpboxConfiguration
            //
            grpboxConfiguration.Controls.Add(rbAutoInstall);
            grpboxConfiguration.Controls.Add(grpboxTime);
            grpboxConfiguration.Controls.Add(chkAutoTerminalRollout);
            grpboxConfiguration.Controls.Add(rbNoCheck);
            grpboxConfiguration.Controls.Add(rbAutoDownload);
            grpboxConfiguration.Controls.Add(rbAutoCheck);
            grpboxConfiguration.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            grpboxConfiguration.Location = new Point(12, 12);
            grpboxConfiguration.Name = "grpboxConfiguration";
            grpboxConfiguration.Size = new Size(531, 308);
            grpboxConfiguration.TabIndex = 1;
            grpboxConfiguration.TabStop = false;
            grpboxConfiguration.Text = "Configuration";
            //
            // rbAutoInstall
            //
            rbAutoInstall.AutoSize = true;
            rbAutoInstall.Location = new Point(20, 99);
            rbAutoInstall.Name = "rbAutoInstall";
            rbAutoInstall.Size = new Size(174, 20);
            rbAutoInstall.TabIndex = 5;
            rbAutoInstall.TabStop = true;
            rbAutoInstall.Text = "Auto download and install";
            rbAutoInstall.UseVisualStyleBackColor = true;
            rbAutoInstall.CheckedChanged += rbAutoInstall_CheckedChanged;
            //
            // grpboxTime
            //
            grpboxTime.Controls.Add(dtInstallTime);
            grpboxTime.Controls.Add(dtDownloadTime);
            grpboxTime.Controls.Add(dtCheckTime);
            grpboxTime.Controls.Add(lblCheckAt);
            grpboxTime.Controls.Add(lblInstallAt);
            grpboxTime.Controls.Add(lblDownloadAt);
            grpboxTime.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            grpboxTime.Location = new Point(20, 125);
            grpboxTime.Name = "grpboxTime";
            grpboxTime.Size = new Size(501, 124);
            grpboxTime.TabIndex = 3;
            grpboxTime.TabStop = false;
            grpboxTime.Text = "Specify time";
            //
            // dtInstallTime
            //
            dtInstallTime.CustomFormat = "hh:mm tt";
            dtInstallTime.Format = DateTimePickerFormat.Time;
            dtInstallTime.Location = new Point(197, 86);
            dtInstallTime.Name = "dtInstallTime";
            dtInstallTime.ShowUpDown = true;
            dtInstallTime.Size = new Size(100, 22);
            dtInstallTime.TabIndex = 2;
            //
            // dtDownloadTime
            //
            dtDownloadTime.CustomFormat = "hh:mm";
            dtDownloadTime.Format = DateTimePickerFormat.Time;
            dtDownloadTime.Location = new Point(197, 58);
            dtDownloadTime.Name = "dtDownloadTime";
            dtDownloadTime.ShowUpDown = true;
            dtDownloadTime.Size = new Size(100, 22);
            dtDownloadTime.TabIndex = 1;
            //
            // dtCheckTime
            //
            dtCheckTime.CustomFormat = "hh:mm tt";
            dtCheckTime.Format = DateTimePickerFormat.Time;
            dtCheckTime.Location = new Point(197, 26);
            dtCheckTime.Name = "dtCheckTime";
            dtCheckTime.ShowUpDown = true;
            dtCheckTime.Size = new Size(100, 22);
            dtCheckTime.TabIndex = 0;
            //
            // lblCheckAt
            //
            lblCheckAt.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblCheckAt.AutoSize = true;
            lblCheckAt.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblCheckAt.Location = new Point(17, 31);
            lblCheckAt.Name = "lblCheckAt";
            lblCheckAt.Size = new Size(132, 16);
            lblCheckAt.TabIndex = 7;
            lblCheckAt.Text = "Check for updates at:";
            //
            // lblInstallAt
            //
            lblInstallAt.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblInstallAt.AutoSize = true;
            lblInstallAt.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblInstallAt.Location = new Point(17, 91);
            lblInstallAt.Name = "lblInstallAt";
            lblInstallAt.Size = new Size(111, 16);
            lblInstallAt.TabIndex = 9;
            lblInstallAt.Text = "Install updates at:";
            //
            // lblDownloadAt
            //
            lblDownloadAt.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblDownloadAt.AutoSize = true;
            lblDownloadAt.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblDownloadAt.Location = new Point(17, 63);
            lblDownloadAt.Name = "lblDownloadAt";
            lblDownloadAt.Size = new Size(113, 16);
            lblDownloadAt.TabIndex = 8;
            lblDownloadAt.Text = "Start download at:";
            //
            // chkAutoTerminalRollout
            //
            chkAutoTerminalRollout.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            chkAutoTerminalRollout.ImageAlign = ContentAlignment.BottomRight;
            chkAutoTerminalRollout.Location = new Point(20, 255);
            chkAutoTerminalRollout.MaximumSize = new Size(501, 200);
            chkAutoTerminalRollout.Name = "chkAutoTerminalRollout";
            chkAutoTerminalRollout.Size = new Size(501, 46);
            chkAutoTerminalRollout.TabIndex = 4;
            chkAutoTerminalRollout.Text = TrayNotifierMessages.AutoTerminalRollout;
            chkAutoTerminalRollout.UseVisualStyleBackColor = true;
            //
            // rbNoCheck
            //
            rbNoCheck.AutoSize = true;
            rbNoCheck.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            rbNoCheck.Location = new Point(20, 21);
            rbNoCheck.Name = "rbNoCheck";
            rbNoCheck.Size = new Size(165, 20);
            rbNoCheck.TabIndex = 2;
            rbNoCheck.TabStop = true;
            rbNoCheck.Text = TrayNotifierMessages.NoCheck;
            rbNoCheck.UseVisualStyleBackColor = true;
            rbNoCheck.CheckedChanged += rbNoCheck_CheckedChanged;
            //
            // rbAutoDownload
            //
            rbAutoDownload.AutoSize = true;
            rbAutoDownload.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            rbAutoDownload.Location = new Point(20, 73);
            rbAutoDownload.Name = "rbAutoDownload";
            rbAutoDownload.Size = new Size(297, 20);
            rbAutoDownload.TabIndex = 1;
            rbAutoDownload.TabStop = true;
            rbAutoDownload.Text = TrayNotifierMessages.DownloadOnly;
            rbAutoDownload.UseVisualStyleBackColor = true;
            rbAutoDownload.CheckedChanged += rbAutoDownload_CheckedChanged;
            //
            // rbAutoCheck
            //
            rbAutoCheck.AutoSize = true;
            rbAutoCheck.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            rbAutoCheck.Location = new Point(20, 47);
            rbAutoCheck.Name = "rbAutoCheck";
            rbAutoCheck.Size = new Size(316, 20);
            rbAutoCheck.TabIndex = 0;
            rbAutoCheck.TabStop = true;
            rbAutoCheck.Text = TrayNotifierMessages.CheckOnly;
            rbAutoCheck.UseVisualStyleBackColor = true;
            rbAutoCheck.CheckedChanged += rbAutoCheck_CheckedChanged;
            //
            // btnOK
            //
            btnOK.AutoSize = true;
            btnOK.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnOK.Location = new Point(387, 326);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(75, 29);
            btnOK.TabIndex = 1;
            btnOK.Text = TrayNotifierMessages.Ok;
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += btnOK_Click;
            //
            // btnCancel
            //
            btnCancel.AutoSize = true;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnCancel.Location = new Point(468, 326);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 29);
            btnCancel.TabIndex = 2;
            btnCancel.Text = TrayNotifierMessages.Cancel;
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            //
            // FrmAdvSetting
            //
            AcceptButton = btnOK;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(555, 364);
            Controls.Add(btnCancel);
            Controls.Add(btnOK);
            Controls.Add(grpboxConfiguration);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmAdvSetting";
            ShowInTaskbar = false;
            Text = "Update Manager Advanced Configuration";
            TopMost = true;
            Load += frmAdvSetting_Load;
            grpboxConfiguration.ResumeLayout(false);
            grpboxConfiguration.PerformLayout();
            grpboxTime.ResumeLayout(false);
            grpboxTime.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Handles form load events.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void frmAdvSetting_Load(object sender, EventArgs e)
        {
            Log.Debug("Settings: Loading dialog");

            // Set static text
            Text = Strings.Get("AdvancedFormString");
            chkAutoTerminalRollout.Text = Strings.Get("AutoTerminalRollout");
            rbNoCheck.Text = Strings.Get("NoCheck");
            rbAutoCheck.Text = Strings.Get("CheckOnly");
            rbAutoDownload.Text = Strings.Get("DownloadOnly");
            rbAutoInstall.Text = Strings.Get("AutoDownloadAndInstall");
            // Auto install is offered only on HOS-controlled sites; otherwise its button is
            // hidden, and if it was checked the selection first moves to auto download so a hidden
            // button does not hold it.
            if (!_olpSystemSettings.IsHosControlledSite)
            {
                if (rbAutoInstall.Checked)
                    rbAutoDownload.Checked = true;
                rbAutoInstall.Visible = false;
            }

            grpboxConfiguration.Text = Strings.Get("Configuration");
            grpboxTime.Text = Strings.Get("SpecifyTime");
            btnCancel.Text = Strings.Get("Cancel");
            lblCheckAt.Text = Strings.Get("CheckTime");
            lblDownloadAt.Text = Strings.Get("DownloadTime");
            lblInstallAt.Text = Strings.Get("InstallTime");
            // The labels are AutoSize, so Right follows the text; this first measurement uses the
            // fixed check, download and install wording.
            int xMaxLabelRight = Math.Max(Math.Max(lblCheckAt.Right, lblDownloadAt.Right), lblInstallAt.Right);

            // The download and install labels are measured again with the prompt wording because
            // UpdateControls later swaps between the two forms. These texts stay in place until
            // UpdateControls runs.
            lblDownloadAt.Text = Strings.Get("PromptToDownloadAt");
            lblInstallAt.Text = Strings.Get("PromptToInstallAt");
            Int32 xMaxLabelRightAgain = Math.Max(Math.Max(lblCheckAt.Right, lblDownloadAt.Right), lblInstallAt.Right);

            // Placing the pickers at the larger edge keeps them clear of either wording. For
            // example, if the widest fixed label ends at 128 and the widest prompt label ends at
            // 160, all three pickers start at 160.
            int xMaxRight = Math.Max(xMaxLabelRight, xMaxLabelRightAgain);
            dtCheckTime.Left = dtDownloadTime.Left = dtInstallTime.Left = xMaxRight;

            // A check time of DateTime.MinValue is taken as no configuration yet. The stored
            // values are not loaded, and the pickers and check box keep their defaults while
            // disabled.
            if (_notification.ReadOnlyConfig.UpdateCheckTime == DateTime.MinValue)
            {
                DisableAllControls();
            }
            else
            {
                // Display settings
                dtCheckTime.Value = _notification.ReadOnlyConfig.UpdateCheckTime;
                dtDownloadTime.Value = _notification.ReadOnlyConfig.DownloadStartTime;
                dtInstallTime.Value = _notification.ReadOnlyConfig.InstallStartTime;

                chkAutoTerminalRollout.Checked = _notification.ReadOnlyConfig.TerminalRollout;

                // Selecting the radio button that matches the stored flags can raise
                // CheckedChanged. UpdateControls is still called directly, so enabling and labels
                // match the loaded mode whether or not an event fired.
                ControlAutoMode = ConfigAutoMode;

                UpdateControls();
            }
        }

        /// <summary>
        /// Gets the configuration AutoInstallMode.
        /// </summary>
        private AutoInstallMode ConfigAutoMode
        {
            get
            {
                // The flags are tested in priority order: AutoInstall, then AutoDownload, then
                // NeverCheckUpgrade being false. For example, AutoInstall false, AutoDownload true
                // and NeverCheckUpgrade true gives AutoDownload.
                return (_notification.ReadOnlyConfig.AutoInstall ? AutoInstallMode.AutoInstall :
                    (_notification.ReadOnlyConfig.AutoDownload ? AutoInstallMode.AutoDownload :
                    (!_notification.ReadOnlyConfig.NeverCheckUpgrade ? AutoInstallMode.AutoCheck :
                    AutoInstallMode.None)));
            }

            set
            {
                // The setter writes Config, while the getter reads ReadOnlyConfig. Auto install
                // also sets AutoDownload, so AutoInstall gives AutoInstall=true, AutoDownload=true
                // and NeverCheckUpgrade=false.
                _notification.Config.AutoInstall = (value == AutoInstallMode.AutoInstall);
                _notification.Config.AutoDownload = (value == AutoInstallMode.AutoDownload) || (value == AutoInstallMode.AutoInstall);
                _notification.Config.NeverCheckUpgrade = (value == AutoInstallMode.None);
            }
        }

        /// <summary>
        /// Gets the AutoInstallMode indicated by the
        /// radio buttons controlling AutoDownload and AutoInstall.
        /// </summary>
        private AutoInstallMode ControlAutoMode
        {
            get
            {
                // The first checked button in the order install, download, check decides the mode;
                // no checked button reads as None.
                return (rbAutoInstall.Checked ? AutoInstallMode.AutoInstall :
                    (rbAutoDownload.Checked ? AutoInstallMode.AutoDownload :
                    (rbAutoCheck.Checked ? AutoInstallMode.AutoCheck :
                    AutoInstallMode.None)));
            }

            set
            {
                switch (value)
                {
                    case AutoInstallMode.AutoInstall:
                        rbAutoInstall.Select();
                        break;

                    case AutoInstallMode.AutoDownload:
                        rbAutoDownload.Select();
                        break;

                    case AutoInstallMode.AutoCheck:
                        rbAutoCheck.Select();
                        break;

                    // Any mode other than the three named ones selects the no-check button.
                    default:
                        rbNoCheck.Select();
                        break;
                }
            }
        }

        /// <summary>
        /// Handles OK button events.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void btnOK_Click(object sender, EventArgs e)
        {
            // The debug scope wraps the whole save, including closing the dialog.
            using (Log.DebugScoped("OlpNotifier: Saving settings"))
            {
                // Save options
                _notification.Config.UpdateCheckTime = dtCheckTime.Value;
                // The next download time is reset only when the download time actually changes, so
                // saving an unchanged time leaves any pending next time as it was.
                if (_notification.Config.DownloadStartTime != dtDownloadTime.Value)
                {
                    _notification.Config.DownloadStartTime = dtDownloadTime.Value;
                    _notification.Config.NextDownloadStartTime = dtDownloadTime.Value;      // Reset the NextDownloadStartTime to DownloadStartTime since it has been changed

                }
                // Same rule for installs: NextInstallStartTime follows InstallStartTime only when
                // the install time differs from the stored value.
                if (_notification.Config.InstallStartTime != dtInstallTime.Value)
                {
                    _notification.Config.InstallStartTime = dtInstallTime.Value;
                    _notification.Config.NextInstallStartTime = dtInstallTime.Value;      // Reset the NextInstallStartTime to InstallStartTime since it has been changed

                }

                // Writes the three mode flags through the ConfigAutoMode setter, using the mode
                // shown by the radio buttons.
                ConfigAutoMode = ControlAutoMode;

                _notification.Config.TerminalRollout = chkAutoTerminalRollout.Checked;

                // indicate last time we modified the configuration file
                _olpSystemSettings.ConfigurationFileUpdatedDateTime = DateTime.Now;

                // Update context menu state
                _notification.RefreshContextMenu();
                // Closing the dialog follows the menu refresh, so the tray menu already shows the
                // new state when the dialog disappears.
                Close();
            }
        }

        /// <summary>
        /// Handles cancel button events.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Nothing is written to the configuration. The button also carries DialogResult.Cancel
            // and is the form's CancelButton, so Escape leads here too.
            Log.Debug("Settings: Cancel");
            Close();
        }

        /// <summary>
        /// Handles 'no check' AutoMode selections.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void rbNoCheck_CheckedChanged(object sender, EventArgs e)
        {
            Log.Debug("Settings: NoCheck selected");

            // Changing a selection raises CheckedChanged on both the old and the new button, so
            // this can run twice. Each run reads the current radio state and gives the same
            // result.
            UpdateControls();
        }

        /// <summary>
        /// Handles 'check' AutoMode selections.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void rbAutoCheck_CheckedChanged(object sender, EventArgs e)
        {
            Log.Debug("Settings: AutoCheck selected");

            UpdateControls();
        }

        /// <summary>
        /// Handles 'download' AutoMode selections.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void rbAutoDownload_CheckedChanged(object sender, EventArgs e)
        {
            Log.Debug("Settings: AutoDownload selected");

            UpdateControls();
        }

        /// <summary>
        /// Handles 'install' AutoMode selections.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void rbAutoInstall_CheckedChanged(object sender, EventArgs e)
        {
            Log.Debug("Settings: AutoInstall selected");

            UpdateControls();
        }

        /// <summary>
        /// Disables all configuration controls.
        /// </summary>
        private void DisableAllControls()
        {
            // The chained assignment sets every setting control to false. OK and Cancel stay
            // enabled, so the dialog can still be closed.
            rbAutoInstall.Enabled = rbAutoDownload.Enabled = rbAutoCheck.Enabled = rbNoCheck.Enabled = dtInstallTime.Enabled = dtDownloadTime.Enabled = dtCheckTime.Enabled = chkAutoTerminalRollout.Enabled = false;
        }

        /// <summary>
        /// Enables controls based on update state.
        /// </summary>
        private void UpdateControls()
        {
            // On an HOS-controlled site, settings can be changed only when SiteOverwriteSettings
            // is set; otherwise everything is locked and the labels keep their current text.
            if (_olpSystemSettings.IsHosControlledSite && !_notification.ReadOnlyConfig.SiteOverwriteSettings)
            {
                DisableAllControls(); // Controlled sites will see the config applied by HOS, which they can't change
                return;
            }

            AutoInstallMode mode = ControlAutoMode;
            // All three pickers are enabled for every mode except None, including AutoCheck,
            // where the download and install times carry prompt labels.
            dtInstallTime.Enabled = (mode != AutoInstallMode.None);
            dtDownloadTime.Enabled = (mode != AutoInstallMode.None);
            dtCheckTime.Enabled = (mode != AutoInstallMode.None);

            // Only a mode that acts automatically gets the scheduled wording. Auto download
            // relabels the download time, and auto install relabels both the download and install
            // times; the other modes show prompt wording.
            switch (mode)
            {
                case AutoInstallMode.None:
                    lblDownloadAt.Text = Strings.Get("PromptToDownloadAt");
                    lblInstallAt.Text = Strings.Get("PromptToInstallAt");
                    break;

                case AutoInstallMode.AutoCheck:
                    lblDownloadAt.Text = Strings.Get("PromptToDownloadAt");
                    lblInstallAt.Text = Strings.Get("PromptToInstallAt");
                    break;

                case AutoInstallMode.AutoDownload:
                    lblDownloadAt.Text = Strings.Get("DownloadTime");
                    lblInstallAt.Text = Strings.Get("PromptToInstallAt");
                    break;

                case AutoInstallMode.AutoInstall:
                    lblDownloadAt.Text = Strings.Get("DownloadTime");
                    lblInstallAt.Text = Strings.Get("InstallTime");
                    break;

                default:
                    // ControlAutoMode only returns the four handled modes, so this is reached only
                    // if a further mode value were passed in.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
