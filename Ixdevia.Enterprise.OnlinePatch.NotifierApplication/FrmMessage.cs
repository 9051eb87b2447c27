/*
 * Shows a modal, top-most message dialog and returns the button the user closed it with. Show
 * picks a width from the message length, creates the form, blocks in ShowDialog, then logs and
 * returns the form's DialogResult. The constructor stores the message and button mode before the
 * controls are built. The Load handler then fills in localized texts and shows either Yes/No or OK
 * based on that stored mode.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Properties;
using OlpLog = Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    public class FrmMessage : Form
    {
        /// <summary>
        /// One trace shared by every dialog; Show wraps each dialog's whole lifetime in a debug
        /// scope from it.
        /// </summary>
        private static readonly OlpLog.OnlinePatchTrace Log = new OlpLog.OnlinePatchTrace("Notifier.FrmMessage", "FrmMessage");

        private readonly string _message;
        private readonly MessageButtons _buttons;

        /// <summary>
        /// Blocks until the dialog closes; a null message throws at the length check before any
        /// form is created, while the debug scope is still disposed.
        /// </summary>
        public static DialogResult Show(string message, MessageButtons buttons)
        {
            using (Log.DebugScoped("OlpNotifier: MessageDlg \"{0}\" ({1})", message, buttons))
            {

                // Messages longer than 80 characters get a wider form: 81 characters gives 380,
                // while exactly 80 gives 280.
                int width = (message.Length > 80) ? 380 : 280;

                // Width set here overrides the designer's client width of 278, because the
                // initializer runs after the constructor has called InitializeComponent.
                FrmMessage FrmMessage = new FrmMessage(buttons, message)
                {
                    Width = width,
                    TopMost = true,
                    TopLevel = true
                };

                // Closing with the title bar's close box instead of a button leaves the result as
                // Cancel.
                FrmMessage.ShowDialog();
                // The result stays readable once the closed dialog is disposed.
                FrmMessage.Dispose();

                // Each button has its own DialogResult, so clicking it closes the dialog with Yes,
                // No or OK.
                Log.Debug("MessageDlg result: {0}", FrmMessage.DialogResult);

                return FrmMessage.DialogResult;
            }
        }

        /// <summary>
        /// Both fields are readonly, so they can only be set here; Load reads them when the form is
        /// first shown.
        /// </summary>
        public FrmMessage(MessageButtons buttons, string message)
        {
            _message = message;
            _buttons = buttons;
            InitializeComponent();
        }

        /// <summary>
        /// Runs once before the form first appears, replacing the designer's placeholder texts with
        /// localized ones.
        /// </summary>
        private void FrmMessage_Load(object sender, EventArgs e)
        {
            Icon = Resources.Ixdevia;
            this.Text = Strings.Get("Title");
            btnYes.Text = Strings.Get("Yes");
            btnNo.Text = Strings.Get("No");
            btnOK.Text = Strings.Get("Ok");
            lblMessage.Text = _message;
            btnYes.Visible = (_buttons == MessageButtons.YesNo);
            btnNo.Visible = (_buttons == MessageButtons.YesNo);
            // Any mode other than YesNo shows only the OK button.
            btnOK.Visible = !(_buttons == MessageButtons.YesNo);
        }

        /// <summary>
        /// Only components is released here; the controls held in Controls are disposed by the base
        /// Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Yes and No sit either side of the centred OK spot, so only one layout shows at a time;
        /// each button's DialogResult is what ends ShowDialog.
        /// </summary>
        private void InitializeComponent()
        {
            lblMessage = new System.Windows.Forms.Label();
            btnOK = new System.Windows.Forms.Button();
            btnYes = new System.Windows.Forms.Button();
            btnNo = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            lblMessage.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            lblMessage.Cursor = Cursors.Default;
            lblMessage.Font = new Font("Arial", 9.75F, ((FontStyle)(FontStyle.Regular)), GraphicsUnit.Point, ((Byte)(0)));
            lblMessage.Location = new Point(13, 17);
            lblMessage.MaximumSize = new Size(500, 50);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(250, 42);
            lblMessage.TabIndex = 0;
            lblMessage.Text = "label1";
            lblMessage.TextAlign = ContentAlignment.TopCenter;
            // 
            // btnOK
            // 
            btnOK.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Bottom)));
            btnOK.AutoSize = true;
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Font = new Font("Arial", 9.75F, ((FontStyle)(FontStyle.Regular)), GraphicsUnit.Point, ((Byte)(0)));
            btnOK.Location = new Point(102, 74);
            btnOK.Margin = new Padding(3, 4, 3, 4);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(75, 26);
            btnOK.TabIndex = 1;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            // 
            // btnYes
            // 
            btnYes.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Bottom)));
            btnYes.DialogResult = DialogResult.Yes;
            btnYes.Font = new Font("Arial", 9.75F, ((FontStyle)(FontStyle.Regular)), GraphicsUnit.Point, ((Byte)(0)));
            btnYes.Location = new Point(61, 74);
            btnYes.Name = "btnYes";
            btnYes.Size = new Size(75, 26);
            btnYes.TabIndex = 2;
            btnYes.Text = "Yes";
            btnYes.UseVisualStyleBackColor = true;
            // 
            // btnNo
            // 
            btnNo.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Bottom)));
            btnNo.DialogResult = DialogResult.No;
            btnNo.Font = new Font("Arial", 9.75F, ((FontStyle)(FontStyle.Regular)), GraphicsUnit.Point, ((Byte)(0)));
            btnNo.Location = new Point(142, 74);
            btnNo.Name = "btnNo";
            btnNo.Size = new Size(75, 26);
            btnNo.TabIndex = 3;
            btnNo.Text = "No";
            btnNo.UseVisualStyleBackColor = true;
            // 
            // FrmMessage
            // 
            AutoScaleDimensions = new SizeF(7F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            CancelButton = this.btnNo;
            ClientSize = new Size(278, 112);
            Controls.Add(this.btnNo);
            Controls.Add(this.btnYes);
            Controls.Add(this.btnOK);
            Controls.Add(this.lblMessage);
            Font = new Font("Arial", 9.75F, ((FontStyle)(FontStyle.Regular)), GraphicsUnit.Point, ((Byte)(0)));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Margin = new Padding(3, 4, 3, 4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmMessage";
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterParent;
            this.Text = "FrmMessage";
            TopMost = true;
            Load += new EventHandler(FrmMessage_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Designer Fields

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnYes;
        private System.Windows.Forms.Button btnNo;

        #endregion
    }
}
