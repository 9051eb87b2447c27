namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    partial class FrmDebugNotifications
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnDownloadAvail = new System.Windows.Forms.Button();
            this.btnInstallAvail = new System.Windows.Forms.Button();
            this.btnInstallComplete = new System.Windows.Forms.Button();
            this.btnUpgradeInProgress = new System.Windows.Forms.Button();
            this.btnUpgradeInitiated = new System.Windows.Forms.Button();
            this.btnUpgradeProgress = new System.Windows.Forms.Button();
            this.btnWelcome = new System.Windows.Forms.Button();
            this.btnProgressFailed = new System.Windows.Forms.Button();
            this.btnProgressInit = new System.Windows.Forms.Button();
            this.btnProgressRemovePrev = new System.Windows.Forms.Button();
            this.btnProgressUpgradeApp = new System.Windows.Forms.Button();
            this.btnProgressDb = new System.Windows.Forms.Button();
            this.btnProgressRegister = new System.Windows.Forms.Button();
            this.btnProgressStartServices = new System.Windows.Forms.Button();
            this.btnProgressFinalise = new System.Windows.Forms.Button();
            this.btnProgressComplete = new System.Windows.Forms.Button();
            this.btnProgressNormal = new System.Windows.Forms.Button();
            this.btnProgressPendingRestart = new System.Windows.Forms.Button();
            this.btnProgressFailedCheck = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnNormalFailed = new System.Windows.Forms.Button();
            this.btnNormalInProgress = new System.Windows.Forms.Button();
            this.btnRegistrationFailed = new System.Windows.Forms.Button();
            this.cbProduct = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnPrepareSql = new System.Windows.Forms.Button();
            this.btnRemoveSql = new System.Windows.Forms.Button();
            this.btnInstallSql = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnDownloadAvail
            // 
            this.btnDownloadAvail.Location = new System.Drawing.Point(6, 48);
            this.btnDownloadAvail.Name = "btnDownloadAvail";
            this.btnDownloadAvail.Size = new System.Drawing.Size(164, 23);
            this.btnDownloadAvail.TabIndex = 1;
            this.btnDownloadAvail.Text = "Download Available";
            this.btnDownloadAvail.UseVisualStyleBackColor = true;
            this.btnDownloadAvail.Click += new System.EventHandler(this.btnDownloadAvail_Click);
            // 
            // btnInstallAvail
            // 
            this.btnInstallAvail.Location = new System.Drawing.Point(6, 77);
            this.btnInstallAvail.Name = "btnInstallAvail";
            this.btnInstallAvail.Size = new System.Drawing.Size(164, 23);
            this.btnInstallAvail.TabIndex = 2;
            this.btnInstallAvail.Text = "Install Available";
            this.btnInstallAvail.UseVisualStyleBackColor = true;
            this.btnInstallAvail.Click += new System.EventHandler(this.btnInstallAvail_Click);
            // 
            // btnInstallComplete
            // 
            this.btnInstallComplete.Location = new System.Drawing.Point(6, 106);
            this.btnInstallComplete.Name = "btnInstallComplete";
            this.btnInstallComplete.Size = new System.Drawing.Size(164, 23);
            this.btnInstallComplete.TabIndex = 3;
            this.btnInstallComplete.Text = "Install Complete";
            this.btnInstallComplete.UseVisualStyleBackColor = true;
            this.btnInstallComplete.Click += new System.EventHandler(this.btnInstallComplete_Click);
            // 
            // btnUpgradeInProgress
            // 
            this.btnUpgradeInProgress.Location = new System.Drawing.Point(6, 135);
            this.btnUpgradeInProgress.Name = "btnUpgradeInProgress";
            this.btnUpgradeInProgress.Size = new System.Drawing.Size(164, 23);
            this.btnUpgradeInProgress.TabIndex = 4;
            this.btnUpgradeInProgress.Text = "Upgrade in Progress";
            this.btnUpgradeInProgress.UseVisualStyleBackColor = true;
            this.btnUpgradeInProgress.Click += new System.EventHandler(this.btnUpgradeInProgress_Click);
            // 
            // btnUpgradeInitiated
            // 
            this.btnUpgradeInitiated.Location = new System.Drawing.Point(6, 164);
            this.btnUpgradeInitiated.Name = "btnUpgradeInitiated";
            this.btnUpgradeInitiated.Size = new System.Drawing.Size(164, 23);
            this.btnUpgradeInitiated.TabIndex = 5;
            this.btnUpgradeInitiated.Text = "Upgrade Initiated";
            this.btnUpgradeInitiated.UseVisualStyleBackColor = true;
            this.btnUpgradeInitiated.Click += new System.EventHandler(this.btnUpgradeInitiated_Click);
            // 
            // btnUpgradeProgress
            // 
            this.btnUpgradeProgress.Location = new System.Drawing.Point(5, 193);
            this.btnUpgradeProgress.Name = "btnUpgradeProgress";
            this.btnUpgradeProgress.Size = new System.Drawing.Size(164, 23);
            this.btnUpgradeProgress.TabIndex = 6;
            this.btnUpgradeProgress.Text = "Show Upgrade Progress";
            this.btnUpgradeProgress.UseVisualStyleBackColor = true;
            this.btnUpgradeProgress.Click += new System.EventHandler(this.btnUpgradeProgress_Click);
            // 
            // btnWelcome
            // 
            this.btnWelcome.Location = new System.Drawing.Point(6, 19);
            this.btnWelcome.Name = "btnWelcome";
            this.btnWelcome.Size = new System.Drawing.Size(164, 23);
            this.btnWelcome.TabIndex = 0;
            this.btnWelcome.Text = "Welcome";
            this.btnWelcome.UseVisualStyleBackColor = true;
            this.btnWelcome.Click += new System.EventHandler(this.btnWelcome_Click);
            // 
            // btnProgressFailed
            // 
            this.btnProgressFailed.Location = new System.Drawing.Point(6, 19);
            this.btnProgressFailed.Name = "btnProgressFailed";
            this.btnProgressFailed.Size = new System.Drawing.Size(164, 23);
            this.btnProgressFailed.TabIndex = 0;
            this.btnProgressFailed.Text = "Upgrade Failed (no msg)";
            this.btnProgressFailed.UseVisualStyleBackColor = true;
            this.btnProgressFailed.Click += new System.EventHandler(this.btnProgressFailed_Click);
            // 
            // btnProgressInit
            // 
            this.btnProgressInit.Location = new System.Drawing.Point(6, 48);
            this.btnProgressInit.Name = "btnProgressInit";
            this.btnProgressInit.Size = new System.Drawing.Size(164, 23);
            this.btnProgressInit.TabIndex = 1;
            this.btnProgressInit.Text = "Upgrade Initialising";
            this.btnProgressInit.UseVisualStyleBackColor = true;
            this.btnProgressInit.Click += new System.EventHandler(this.btnProgressInit_Click);
            // 
            // btnProgressRemovePrev
            // 
            this.btnProgressRemovePrev.Location = new System.Drawing.Point(6, 164);
            this.btnProgressRemovePrev.Name = "btnProgressRemovePrev";
            this.btnProgressRemovePrev.Size = new System.Drawing.Size(164, 23);
            this.btnProgressRemovePrev.TabIndex = 2;
            this.btnProgressRemovePrev.Text = "Remove Previous Version";
            this.btnProgressRemovePrev.UseVisualStyleBackColor = true;
            this.btnProgressRemovePrev.Click += new System.EventHandler(this.btnProgressRemovePrev_Click);
            // 
            // btnProgressUpgradeApp
            // 
            this.btnProgressUpgradeApp.Location = new System.Drawing.Point(6, 193);
            this.btnProgressUpgradeApp.Name = "btnProgressUpgradeApp";
            this.btnProgressUpgradeApp.Size = new System.Drawing.Size(164, 23);
            this.btnProgressUpgradeApp.TabIndex = 0;
            this.btnProgressUpgradeApp.Text = "Upgrade Application";
            this.btnProgressUpgradeApp.UseVisualStyleBackColor = true;
            this.btnProgressUpgradeApp.Click += new System.EventHandler(this.btnProgressUpgradeApp_Click);
            // 
            // btnProgressDb
            // 
            this.btnProgressDb.Location = new System.Drawing.Point(6, 222);
            this.btnProgressDb.Name = "btnProgressDb";
            this.btnProgressDb.Size = new System.Drawing.Size(164, 23);
            this.btnProgressDb.TabIndex = 4;
            this.btnProgressDb.Text = "Upgrade DB";
            this.btnProgressDb.UseVisualStyleBackColor = true;
            this.btnProgressDb.Click += new System.EventHandler(this.btnProgressDb_Click);
            // 
            // btnProgressRegister
            // 
            this.btnProgressRegister.Location = new System.Drawing.Point(6, 251);
            this.btnProgressRegister.Name = "btnProgressRegister";
            this.btnProgressRegister.Size = new System.Drawing.Size(164, 23);
            this.btnProgressRegister.TabIndex = 5;
            this.btnProgressRegister.Text = "Register Components";
            this.btnProgressRegister.UseVisualStyleBackColor = true;
            this.btnProgressRegister.Click += new System.EventHandler(this.btnProgressRegister_Click);
            // 
            // btnProgressStartServices
            // 
            this.btnProgressStartServices.Location = new System.Drawing.Point(176, 19);
            this.btnProgressStartServices.Name = "btnProgressStartServices";
            this.btnProgressStartServices.Size = new System.Drawing.Size(164, 23);
            this.btnProgressStartServices.TabIndex = 6;
            this.btnProgressStartServices.Text = "Start Services";
            this.btnProgressStartServices.UseVisualStyleBackColor = true;
            this.btnProgressStartServices.Click += new System.EventHandler(this.btnProgressStartServices_Click);
            // 
            // btnProgressFinalise
            // 
            this.btnProgressFinalise.Location = new System.Drawing.Point(176, 48);
            this.btnProgressFinalise.Name = "btnProgressFinalise";
            this.btnProgressFinalise.Size = new System.Drawing.Size(164, 23);
            this.btnProgressFinalise.TabIndex = 7;
            this.btnProgressFinalise.Text = "Finalise Upgrade";
            this.btnProgressFinalise.UseVisualStyleBackColor = true;
            this.btnProgressFinalise.Click += new System.EventHandler(this.btnProgressFinalise_Click);
            // 
            // btnProgressComplete
            // 
            this.btnProgressComplete.Location = new System.Drawing.Point(176, 77);
            this.btnProgressComplete.Name = "btnProgressComplete";
            this.btnProgressComplete.Size = new System.Drawing.Size(164, 23);
            this.btnProgressComplete.TabIndex = 8;
            this.btnProgressComplete.Text = "Upgrade Complete (no msg)";
            this.btnProgressComplete.UseVisualStyleBackColor = true;
            this.btnProgressComplete.Click += new System.EventHandler(this.btnProgressComplete_Click);
            // 
            // btnProgressNormal
            // 
            this.btnProgressNormal.Location = new System.Drawing.Point(176, 106);
            this.btnProgressNormal.Name = "btnProgressNormal";
            this.btnProgressNormal.Size = new System.Drawing.Size(164, 23);
            this.btnProgressNormal.TabIndex = 9;
            this.btnProgressNormal.Text = "Normal";
            this.btnProgressNormal.UseVisualStyleBackColor = true;
            this.btnProgressNormal.Click += new System.EventHandler(this.btnProgressNormal_Click);
            // 
            // btnProgressPendingRestart
            // 
            this.btnProgressPendingRestart.Location = new System.Drawing.Point(176, 193);
            this.btnProgressPendingRestart.Name = "btnProgressPendingRestart";
            this.btnProgressPendingRestart.Size = new System.Drawing.Size(164, 23);
            this.btnProgressPendingRestart.TabIndex = 10;
            this.btnProgressPendingRestart.Text = "Pending Restart";
            this.btnProgressPendingRestart.UseVisualStyleBackColor = true;
            this.btnProgressPendingRestart.Click += new System.EventHandler(this.btnProgressPendingRestart_Click);
            // 
            // btnProgressFailedCheck
            // 
            this.btnProgressFailedCheck.Location = new System.Drawing.Point(176, 222);
            this.btnProgressFailedCheck.Name = "btnProgressFailedCheck";
            this.btnProgressFailedCheck.Size = new System.Drawing.Size(164, 23);
            this.btnProgressFailedCheck.TabIndex = 11;
            this.btnProgressFailedCheck.Text = "Failed Minimum Check";
            this.btnProgressFailedCheck.UseVisualStyleBackColor = true;
            this.btnProgressFailedCheck.Click += new System.EventHandler(this.btnProgressFailedCheck_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnWelcome);
            this.groupBox1.Controls.Add(this.btnUpgradeProgress);
            this.groupBox1.Controls.Add(this.btnDownloadAvail);
            this.groupBox1.Controls.Add(this.btnUpgradeInitiated);
            this.groupBox1.Controls.Add(this.btnInstallAvail);
            this.groupBox1.Controls.Add(this.btnUpgradeInProgress);
            this.groupBox1.Controls.Add(this.btnInstallComplete);
            this.groupBox1.Location = new System.Drawing.Point(13, 37);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(180, 223);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Regular Notifications";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnInstallSql);
            this.groupBox2.Controls.Add(this.btnRemoveSql);
            this.groupBox2.Controls.Add(this.btnPrepareSql);
            this.groupBox2.Controls.Add(this.btnNormalFailed);
            this.groupBox2.Controls.Add(this.btnNormalInProgress);
            this.groupBox2.Controls.Add(this.btnProgressFailedCheck);
            this.groupBox2.Controls.Add(this.btnProgressFailed);
            this.groupBox2.Controls.Add(this.btnProgressPendingRestart);
            this.groupBox2.Controls.Add(this.btnProgressInit);
            this.groupBox2.Controls.Add(this.btnProgressNormal);
            this.groupBox2.Controls.Add(this.btnProgressRemovePrev);
            this.groupBox2.Controls.Add(this.btnProgressComplete);
            this.groupBox2.Controls.Add(this.btnProgressUpgradeApp);
            this.groupBox2.Controls.Add(this.btnProgressFinalise);
            this.groupBox2.Controls.Add(this.btnProgressDb);
            this.groupBox2.Controls.Add(this.btnProgressStartServices);
            this.groupBox2.Controls.Add(this.btnProgressRegister);
            this.groupBox2.Location = new System.Drawing.Point(199, 13);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(348, 289);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Install Progress Notifications";
            // 
            // btnNormalFailed
            // 
            this.btnNormalFailed.Location = new System.Drawing.Point(176, 164);
            this.btnNormalFailed.Name = "btnNormalFailed";
            this.btnNormalFailed.Size = new System.Drawing.Size(164, 23);
            this.btnNormalFailed.TabIndex = 13;
            this.btnNormalFailed.Text = "Normal (Failed)";
            this.btnNormalFailed.UseVisualStyleBackColor = true;
            this.btnNormalFailed.Click += new System.EventHandler(this.btnNormalFailed_Click);
            // 
            // btnNormalInProgress
            // 
            this.btnNormalInProgress.Location = new System.Drawing.Point(176, 135);
            this.btnNormalInProgress.Name = "btnNormalInProgress";
            this.btnNormalInProgress.Size = new System.Drawing.Size(164, 23);
            this.btnNormalInProgress.TabIndex = 12;
            this.btnNormalInProgress.Text = "Normal (in-progress)";
            this.btnNormalInProgress.UseVisualStyleBackColor = true;
            this.btnNormalInProgress.Click += new System.EventHandler(this.btnNormalInProgress_Click);
            // 
            // btnRegistrationFailed
            // 
            this.btnRegistrationFailed.Location = new System.Drawing.Point(18, 266);
            this.btnRegistrationFailed.Name = "btnRegistrationFailed";
            this.btnRegistrationFailed.Size = new System.Drawing.Size(164, 23);
            this.btnRegistrationFailed.TabIndex = 2;
            this.btnRegistrationFailed.Text = "Registration Failed";
            this.btnRegistrationFailed.UseVisualStyleBackColor = true;
            this.btnRegistrationFailed.Click += new System.EventHandler(this.btnRegistrationFailed_Click);
            // 
            // cbProduct
            // 
            this.cbProduct.FormattingEnabled = true;
            this.cbProduct.Location = new System.Drawing.Point(68, 10);
            this.cbProduct.Name = "cbProduct";
            this.cbProduct.Size = new System.Drawing.Size(114, 21);
            this.cbProduct.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(47, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Product:";
            // 
            // btnPrepareSql
            // 
            this.btnPrepareSql.Location = new System.Drawing.Point(6, 77);
            this.btnPrepareSql.Name = "btnPrepareSql";
            this.btnPrepareSql.Size = new System.Drawing.Size(164, 23);
            this.btnPrepareSql.TabIndex = 14;
            this.btnPrepareSql.Text = "Prepare SQL install";
            this.btnPrepareSql.UseVisualStyleBackColor = true;
            this.btnPrepareSql.Click += new System.EventHandler(this.btnProgressPrepareSql_Click);
            // 
            // btnRemoveSql
            // 
            this.btnRemoveSql.Location = new System.Drawing.Point(6, 106);
            this.btnRemoveSql.Name = "btnRemoveSql";
            this.btnRemoveSql.Size = new System.Drawing.Size(164, 23);
            this.btnRemoveSql.TabIndex = 15;
            this.btnRemoveSql.Text = "Uninstall Old SQL";
            this.btnRemoveSql.UseVisualStyleBackColor = true;
            this.btnRemoveSql.Click += new System.EventHandler(this.btnProgressRemoveSql_Click);
            // 
            // btnInstallSql
            // 
            this.btnInstallSql.Location = new System.Drawing.Point(6, 135);
            this.btnInstallSql.Name = "btnInstallSql";
            this.btnInstallSql.Size = new System.Drawing.Size(164, 23);
            this.btnInstallSql.TabIndex = 16;
            this.btnInstallSql.Text = "Install New SQL";
            this.btnInstallSql.UseVisualStyleBackColor = true;
            this.btnInstallSql.Click += new System.EventHandler(this.btnProgressInstallSql_Click);
            // 
            // FrmDebugNotifications
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(556, 315);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cbProduct);
            this.Controls.Add(this.btnRegistrationFailed);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Name = "FrmDebugNotifications";
            this.Text = "Notifications";
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button btnDownloadAvail;
        private System.Windows.Forms.Button btnInstallAvail;
        private System.Windows.Forms.Button btnInstallComplete;
        private System.Windows.Forms.Button btnUpgradeInProgress;
        private System.Windows.Forms.Button btnUpgradeInitiated;
        private System.Windows.Forms.Button btnUpgradeProgress;
        private System.Windows.Forms.Button btnWelcome;
        private System.Windows.Forms.Button btnProgressFailed;
        private System.Windows.Forms.Button btnProgressInit;
        private System.Windows.Forms.Button btnProgressRemovePrev;
        private System.Windows.Forms.Button btnProgressUpgradeApp;
        private System.Windows.Forms.Button btnProgressDb;
        private System.Windows.Forms.Button btnProgressRegister;
        private System.Windows.Forms.Button btnProgressStartServices;
        private System.Windows.Forms.Button btnProgressFinalise;
        private System.Windows.Forms.Button btnProgressComplete;
        private System.Windows.Forms.Button btnProgressNormal;
        private System.Windows.Forms.Button btnProgressPendingRestart;
        private System.Windows.Forms.Button btnProgressFailedCheck;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button btnRegistrationFailed;
        private System.Windows.Forms.Button btnNormalFailed;
        private System.Windows.Forms.Button btnNormalInProgress;
        private System.Windows.Forms.ComboBox cbProduct;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnInstallSql;
        private System.Windows.Forms.Button btnRemoveSql;
        private System.Windows.Forms.Button btnPrepareSql;
    }
}
