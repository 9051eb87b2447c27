namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    partial class FrmDebug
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
            this.btnGeneral = new System.Windows.Forms.Button();
            this.btnPos = new System.Windows.Forms.Button();
            this.btnOlp = new System.Windows.Forms.Button();
            this.btnBackup = new System.Windows.Forms.Button();
            this.rtbLog = new System.Windows.Forms.RichTextBox();
            this.btnClear = new System.Windows.Forms.Button();
            this.btnConf = new System.Windows.Forms.Button();
            this.mainMenuStrip = new System.Windows.Forms.MenuStrip();
            this.languagesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deDEToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.enAUToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.enCAToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.enGBToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.enUSToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.esESToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.frBEToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.frFRToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.frCAToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.nlBEToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setInstallInProgressToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.posInProgressToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.olpInProgressToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.onlineBackupInProgressToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.noneInProgressToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cbState = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cbProduct = new System.Windows.Forms.ComboBox();
            this.tbDown = new System.Windows.Forms.TrackBar();
            this.tbTotal = new System.Windows.Forms.TrackBar();
            this.txtProgressMsg = new System.Windows.Forms.TextBox();
            this.btnAvail = new System.Windows.Forms.Button();
            this.btnAvailNotes = new System.Windows.Forms.Button();
            this.btnDown = new System.Windows.Forms.Button();
            this.btnDownNotes = new System.Windows.Forms.Button();
            this.btnSetClient = new System.Windows.Forms.Button();
            this.btnClearV = new System.Windows.Forms.Button();
            this.lblUpdateCount = new System.Windows.Forms.Label();
            this.btnAddClient = new System.Windows.Forms.Button();
            this.btnDisconnectClients = new System.Windows.Forms.Button();
            this.btnClearConfig = new System.Windows.Forms.Button();
            this.btnRemoveDownloads = new System.Windows.Forms.Button();
            this.lblCustomMsg = new System.Windows.Forms.Label();
            this.chkSecurity = new System.Windows.Forms.CheckBox();
            this.btnAvailNorm = new System.Windows.Forms.Button();
            this.btnAvailHigh = new System.Windows.Forms.Button();
            this.btnAvailMand = new System.Windows.Forms.Button();
            this.btnDownMand = new System.Windows.Forms.Button();
            this.btnDownHigh = new System.Windows.Forms.Button();
            this.btnDownNorm = new System.Windows.Forms.Button();
            this.btnNotifications = new System.Windows.Forms.Button();
            this.chkEnterprise = new System.Windows.Forms.CheckBox();
            this.chkClientsUpToDate = new System.Windows.Forms.CheckBox();
            this.numericGraceMinutes = new System.Windows.Forms.NumericUpDown();
            this.lblGraceMins = new System.Windows.Forms.Label();
            this.btnSettings = new System.Windows.Forms.Button();
            this.chkAlwaysOnTop = new System.Windows.Forms.CheckBox();
            this.txtCommand = new System.Windows.Forms.TextBox();
            this.mainMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbTotal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericGraceMinutes)).BeginInit();
            this.SuspendLayout();
            // 
            // btnGeneral
            // 
            this.btnGeneral.Location = new System.Drawing.Point(13, 50);
            this.btnGeneral.Name = "btnGeneral";
            this.btnGeneral.Size = new System.Drawing.Size(56, 23);
            this.btnGeneral.TabIndex = 1;
            this.btnGeneral.Text = "General";
            this.btnGeneral.UseVisualStyleBackColor = true;
            this.btnGeneral.Click += new System.EventHandler(this.btnGeneral_Click);
            // 
            // btnPos
            // 
            this.btnPos.Location = new System.Drawing.Point(129, 50);
            this.btnPos.Name = "btnPos";
            this.btnPos.Size = new System.Drawing.Size(51, 23);
            this.btnPos.TabIndex = 2;
            this.btnPos.Text = "POS";
            this.btnPos.UseVisualStyleBackColor = true;
            this.btnPos.Click += new System.EventHandler(this.btnPos_Click);
            // 
            // btnOlp
            // 
            this.btnOlp.Location = new System.Drawing.Point(186, 50);
            this.btnOlp.Name = "btnOlp";
            this.btnOlp.Size = new System.Drawing.Size(51, 23);
            this.btnOlp.TabIndex = 3;
            this.btnOlp.Text = "OLP";
            this.btnOlp.UseVisualStyleBackColor = true;
            this.btnOlp.Click += new System.EventHandler(this.btnOlp_Click);
            // 
            // btnBackup
            // 
            this.btnBackup.Location = new System.Drawing.Point(243, 50);
            this.btnBackup.Name = "btnBackup";
            this.btnBackup.Size = new System.Drawing.Size(56, 23);
            this.btnBackup.TabIndex = 4;
            this.btnBackup.Text = "Backup";
            this.btnBackup.UseVisualStyleBackColor = true;
            this.btnBackup.Click += new System.EventHandler(this.btnBackup_Click);
            // 
            // rtbLog
            // 
            this.rtbLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.rtbLog.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rtbLog.Location = new System.Drawing.Point(13, 79);
            this.rtbLog.Name = "rtbLog";
            this.rtbLog.ReadOnly = true;
            this.rtbLog.Size = new System.Drawing.Size(456, 596);
            this.rtbLog.TabIndex = 5;
            this.rtbLog.Text = "";
            // 
            // btnClear
            // 
            this.btnClear.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClear.Location = new System.Drawing.Point(418, 50);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(51, 23);
            this.btnClear.TabIndex = 6;
            this.btnClear.Text = "Clear";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // btnConf
            // 
            this.btnConf.Location = new System.Drawing.Point(75, 50);
            this.btnConf.Name = "btnConf";
            this.btnConf.Size = new System.Drawing.Size(48, 23);
            this.btnConf.TabIndex = 7;
            this.btnConf.Text = "Conf";
            this.btnConf.UseVisualStyleBackColor = true;
            this.btnConf.Click += new System.EventHandler(this.btnConf_Click);
            // 
            // mainMenuStrip
            // 
            this.mainMenuStrip.Dock = System.Windows.Forms.DockStyle.None;
            this.mainMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.languagesToolStripMenuItem,
            this.setInstallInProgressToolStripMenuItem});
            this.mainMenuStrip.Location = new System.Drawing.Point(1, 0);
            this.mainMenuStrip.Name = "mainMenuStrip";
            this.mainMenuStrip.Size = new System.Drawing.Size(214, 24);
            this.mainMenuStrip.TabIndex = 9;
            this.mainMenuStrip.Text = "mainMenuStrip";
            // 
            // languagesToolStripMenuItem
            // 
            this.languagesToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deDEToolStripMenuItem,
            this.enAUToolStripMenuItem,
            this.enCAToolStripMenuItem,
            this.enGBToolStripMenuItem,
            this.enUSToolStripMenuItem,
            this.esESToolStripMenuItem,
            this.frBEToolStripMenuItem,
            this.frFRToolStripMenuItem,
            this.frCAToolStripMenuItem,
            this.nlBEToolStripMenuItem});
            this.languagesToolStripMenuItem.Name = "languagesToolStripMenuItem";
            this.languagesToolStripMenuItem.Size = new System.Drawing.Size(76, 20);
            this.languagesToolStripMenuItem.Text = "&Languages";
            // 
            // deDEToolStripMenuItem
            // 
            this.deDEToolStripMenuItem.Name = "deDEToolStripMenuItem";
            this.deDEToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.deDEToolStripMenuItem.Text = "de-&DE";
            this.deDEToolStripMenuItem.Click += new System.EventHandler(this.deDEToolStripMenuItem_Click);
            // 
            // enAUToolStripMenuItem
            // 
            this.enAUToolStripMenuItem.Name = "enAUToolStripMenuItem";
            this.enAUToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.enAUToolStripMenuItem.Text = "en-&AU";
            this.enAUToolStripMenuItem.Click += new System.EventHandler(this.enAUToolStripMenuItem_Click);
            // 
            // enCAToolStripMenuItem
            // 
            this.enCAToolStripMenuItem.Name = "enCAToolStripMenuItem";
            this.enCAToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.enCAToolStripMenuItem.Text = "en-&CA";
            this.enCAToolStripMenuItem.Click += new System.EventHandler(this.enCAToolStripMenuItem_Click);
            // 
            // enGBToolStripMenuItem
            // 
            this.enGBToolStripMenuItem.Name = "enGBToolStripMenuItem";
            this.enGBToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.enGBToolStripMenuItem.Text = "en-&GB";
            this.enGBToolStripMenuItem.Click += new System.EventHandler(this.enGBToolStripMenuItem_Click);
            // 
            // enUSToolStripMenuItem
            // 
            this.enUSToolStripMenuItem.Name = "enUSToolStripMenuItem";
            this.enUSToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.enUSToolStripMenuItem.Text = "en-&US";
            this.enUSToolStripMenuItem.Click += new System.EventHandler(this.enUSToolStripMenuItem_Click);
            // 
            // esESToolStripMenuItem
            // 
            this.esESToolStripMenuItem.Name = "esESToolStripMenuItem";
            this.esESToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.esESToolStripMenuItem.Text = "es-&ES";
            this.esESToolStripMenuItem.Click += new System.EventHandler(this.esESToolStripMenuItem_Click);
            // 
            // frBEToolStripMenuItem
            // 
            this.frBEToolStripMenuItem.Name = "frBEToolStripMenuItem";
            this.frBEToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.frBEToolStripMenuItem.Text = "fr-BE";
            this.frBEToolStripMenuItem.Click += new System.EventHandler(this.frBEToolStripMenuItem_Click);
            // 
            // frFRToolStripMenuItem
            // 
            this.frFRToolStripMenuItem.Name = "frFRToolStripMenuItem";
            this.frFRToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.frFRToolStripMenuItem.Text = "fr-&FR";
            this.frFRToolStripMenuItem.Click += new System.EventHandler(this.frFRToolStripMenuItem_Click);
            // 
            // frCAToolStripMenuItem
            // 
            this.frCAToolStripMenuItem.Name = "frCAToolStripMenuItem";
            this.frCAToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.frCAToolStripMenuItem.Text = "fr-&CA";
            this.frCAToolStripMenuItem.Click += new System.EventHandler(this.frCAToolStripMenuItem_Click);
            // 
            // nlBEToolStripMenuItem
            // 
            this.nlBEToolStripMenuItem.Name = "nlBEToolStripMenuItem";
            this.nlBEToolStripMenuItem.Size = new System.Drawing.Size(108, 22);
            this.nlBEToolStripMenuItem.Text = "nl-&BE";
            this.nlBEToolStripMenuItem.Click += new System.EventHandler(this.nlBEToolStripMenuItem_Click);
            // 
            // setInstallInProgressToolStripMenuItem
            // 
            this.setInstallInProgressToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.posInProgressToolStripMenuItem,
            this.olpInProgressToolStripMenuItem,
            this.onlineBackupInProgressToolStripMenuItem,
            this.noneInProgressToolStripMenuItem});
            this.setInstallInProgressToolStripMenuItem.Name = "setInstallInProgressToolStripMenuItem";
            this.setInstallInProgressToolStripMenuItem.Size = new System.Drawing.Size(130, 20);
            this.setInstallInProgressToolStripMenuItem.Text = "Set install in progress";
            // 
            // posInProgressToolStripMenuItem
            // 
            this.posInProgressToolStripMenuItem.Name = "posInProgressToolStripMenuItem";
            this.posInProgressToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.posInProgressToolStripMenuItem.Text = "POS";
            this.posInProgressToolStripMenuItem.Click += new System.EventHandler(this.posInProgressToolStripMenuItem_Click);
            // 
            // olpInProgressToolStripMenuItem
            // 
            this.olpInProgressToolStripMenuItem.Name = "olpInProgressToolStripMenuItem";
            this.olpInProgressToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.olpInProgressToolStripMenuItem.Text = "Upgrader";
            this.olpInProgressToolStripMenuItem.Click += new System.EventHandler(this.olpInProgressToolStripMenuItem_Click);
            // 
            // onlineBackupInProgressToolStripMenuItem
            // 
            this.onlineBackupInProgressToolStripMenuItem.Name = "onlineBackupInProgressToolStripMenuItem";
            this.onlineBackupInProgressToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.onlineBackupInProgressToolStripMenuItem.Text = "Online Backup";
            this.onlineBackupInProgressToolStripMenuItem.Click += new System.EventHandler(this.onlineBackupInProgressToolStripMenuItem_Click);
            // 
            // noneInProgressToolStripMenuItem
            // 
            this.noneInProgressToolStripMenuItem.Name = "noneInProgressToolStripMenuItem";
            this.noneInProgressToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.noneInProgressToolStripMenuItem.Text = "None";
            this.noneInProgressToolStripMenuItem.Click += new System.EventHandler(this.noneInProgressToolStripMenuItem_Click);
            // 
            // cbState
            // 
            this.cbState.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbState.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbState.FormattingEnabled = true;
            this.cbState.Location = new System.Drawing.Point(476, 91);
            this.cbState.Name = "cbState";
            this.cbState.Size = new System.Drawing.Size(165, 21);
            this.cbState.TabIndex = 10;
            this.cbState.SelectedIndexChanged += new System.EventHandler(this.cbState_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(476, 75);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(32, 13);
            this.label1.TabIndex = 11;
            this.label1.Text = "State";
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(476, 120);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(44, 13);
            this.label2.TabIndex = 12;
            this.label2.Text = "Product";
            // 
            // cbProduct
            // 
            this.cbProduct.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbProduct.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbProduct.FormattingEnabled = true;
            this.cbProduct.Location = new System.Drawing.Point(476, 136);
            this.cbProduct.Name = "cbProduct";
            this.cbProduct.Size = new System.Drawing.Size(165, 21);
            this.cbProduct.TabIndex = 13;
            this.cbProduct.SelectedIndexChanged += new System.EventHandler(this.cbProduct_SelectedIndexChanged);
            // 
            // tbDown
            // 
            this.tbDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tbDown.Location = new System.Drawing.Point(476, 164);
            this.tbDown.Maximum = 2147483647;
            this.tbDown.Name = "tbDown";
            this.tbDown.Size = new System.Drawing.Size(165, 45);
            this.tbDown.TabIndex = 14;
            this.tbDown.TickStyle = System.Windows.Forms.TickStyle.None;
            this.tbDown.Scroll += new System.EventHandler(this.tbDown_Scroll);
            // 
            // tbTotal
            // 
            this.tbTotal.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tbTotal.Location = new System.Drawing.Point(476, 216);
            this.tbTotal.Maximum = 2147483647;
            this.tbTotal.Name = "tbTotal";
            this.tbTotal.Size = new System.Drawing.Size(165, 45);
            this.tbTotal.TabIndex = 15;
            this.tbTotal.TickStyle = System.Windows.Forms.TickStyle.None;
            this.tbTotal.Value = 1073741824;
            this.tbTotal.Scroll += new System.EventHandler(this.tbTotal_Scroll);
            // 
            // txtProgressMsg
            // 
            this.txtProgressMsg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtProgressMsg.Location = new System.Drawing.Point(475, 284);
            this.txtProgressMsg.Name = "txtProgressMsg";
            this.txtProgressMsg.Size = new System.Drawing.Size(165, 20);
            this.txtProgressMsg.TabIndex = 17;
            this.txtProgressMsg.TextChanged += new System.EventHandler(this.txtProgressMsg_TextChanged);
            // 
            // btnAvail
            // 
            this.btnAvail.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAvail.Location = new System.Drawing.Point(478, 337);
            this.btnAvail.Name = "btnAvail";
            this.btnAvail.Size = new System.Drawing.Size(162, 23);
            this.btnAvail.TabIndex = 18;
            this.btnAvail.Text = "Available";
            this.btnAvail.UseVisualStyleBackColor = true;
            this.btnAvail.Click += new System.EventHandler(this.btnAvail_Click);
            // 
            // btnAvailNotes
            // 
            this.btnAvailNotes.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAvailNotes.Location = new System.Drawing.Point(478, 363);
            this.btnAvailNotes.Name = "btnAvailNotes";
            this.btnAvailNotes.Size = new System.Drawing.Size(162, 23);
            this.btnAvailNotes.TabIndex = 19;
            this.btnAvailNotes.Text = "Available w/ Notes";
            this.btnAvailNotes.UseVisualStyleBackColor = true;
            this.btnAvailNotes.Click += new System.EventHandler(this.btnAvailNotes_Click);
            // 
            // btnDown
            // 
            this.btnDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDown.Location = new System.Drawing.Point(479, 421);
            this.btnDown.Name = "btnDown";
            this.btnDown.Size = new System.Drawing.Size(162, 23);
            this.btnDown.TabIndex = 20;
            this.btnDown.Text = "Downloaded";
            this.btnDown.UseVisualStyleBackColor = true;
            this.btnDown.Click += new System.EventHandler(this.btnDown_Click);
            // 
            // btnDownNotes
            // 
            this.btnDownNotes.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDownNotes.Location = new System.Drawing.Point(479, 450);
            this.btnDownNotes.Name = "btnDownNotes";
            this.btnDownNotes.Size = new System.Drawing.Size(162, 23);
            this.btnDownNotes.TabIndex = 21;
            this.btnDownNotes.Text = "Downloaded w/ Notes";
            this.btnDownNotes.UseVisualStyleBackColor = true;
            this.btnDownNotes.Click += new System.EventHandler(this.btnDownNotes_Click);
            // 
            // btnSetClient
            // 
            this.btnSetClient.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSetClient.Location = new System.Drawing.Point(478, 508);
            this.btnSetClient.Name = "btnSetClient";
            this.btnSetClient.Size = new System.Drawing.Size(162, 23);
            this.btnSetClient.TabIndex = 23;
            this.btnSetClient.Text = "Serve Clients Patch";
            this.btnSetClient.UseVisualStyleBackColor = true;
            this.btnSetClient.Click += new System.EventHandler(this.btnSetClient_Click);
            // 
            // btnClearV
            // 
            this.btnClearV.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClearV.Location = new System.Drawing.Point(478, 311);
            this.btnClearV.Name = "btnClearV";
            this.btnClearV.Size = new System.Drawing.Size(162, 23);
            this.btnClearV.TabIndex = 24;
            this.btnClearV.Text = "Clear Avail / Downloaded";
            this.btnClearV.UseVisualStyleBackColor = true;
            this.btnClearV.Click += new System.EventHandler(this.btnClearV_Click);
            // 
            // lblUpdateCount
            // 
            this.lblUpdateCount.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblUpdateCount.AutoSize = true;
            this.lblUpdateCount.Location = new System.Drawing.Point(472, 56);
            this.lblUpdateCount.Name = "lblUpdateCount";
            this.lblUpdateCount.Size = new System.Drawing.Size(124, 13);
            this.lblUpdateCount.TabIndex = 25;
            this.lblUpdateCount.Text = "State update changes: 0";
            // 
            // btnAddClient
            // 
            this.btnAddClient.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAddClient.Location = new System.Drawing.Point(478, 538);
            this.btnAddClient.Name = "btnAddClient";
            this.btnAddClient.Size = new System.Drawing.Size(75, 43);
            this.btnAddClient.TabIndex = 27;
            this.btnAddClient.Text = "Add Client";
            this.btnAddClient.UseVisualStyleBackColor = true;
            this.btnAddClient.Click += new System.EventHandler(this.btnAddClient_Click);
            // 
            // btnDisconnectClients
            // 
            this.btnDisconnectClients.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDisconnectClients.Location = new System.Drawing.Point(559, 538);
            this.btnDisconnectClients.Name = "btnDisconnectClients";
            this.btnDisconnectClients.Size = new System.Drawing.Size(81, 43);
            this.btnDisconnectClients.TabIndex = 28;
            this.btnDisconnectClients.Text = "Clear Clients";
            this.btnDisconnectClients.UseVisualStyleBackColor = true;
            this.btnDisconnectClients.Click += new System.EventHandler(this.btnDisconnectClients_Click);
            // 
            // btnClearConfig
            // 
            this.btnClearConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClearConfig.Location = new System.Drawing.Point(478, 587);
            this.btnClearConfig.Name = "btnClearConfig";
            this.btnClearConfig.Size = new System.Drawing.Size(75, 40);
            this.btnClearConfig.TabIndex = 29;
            this.btnClearConfig.Text = "Clear Config";
            this.btnClearConfig.UseVisualStyleBackColor = true;
            this.btnClearConfig.Click += new System.EventHandler(this.btnClearConfig_Click);
            // 
            // btnRemoveDownloads
            // 
            this.btnRemoveDownloads.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRemoveDownloads.Location = new System.Drawing.Point(559, 587);
            this.btnRemoveDownloads.Name = "btnRemoveDownloads";
            this.btnRemoveDownloads.Size = new System.Drawing.Size(81, 40);
            this.btnRemoveDownloads.TabIndex = 30;
            this.btnRemoveDownloads.Text = "Remove Downloads";
            this.btnRemoveDownloads.UseVisualStyleBackColor = true;
            this.btnRemoveDownloads.Click += new System.EventHandler(this.btnRemoveDownloads_Click);
            // 
            // lblCustomMsg
            // 
            this.lblCustomMsg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCustomMsg.AutoSize = true;
            this.lblCustomMsg.Location = new System.Drawing.Point(478, 268);
            this.lblCustomMsg.Name = "lblCustomMsg";
            this.lblCustomMsg.Size = new System.Drawing.Size(90, 13);
            this.lblCustomMsg.TabIndex = 31;
            this.lblCustomMsg.Text = "Custom message:";
            // 
            // chkSecurity
            // 
            this.chkSecurity.AutoSize = true;
            this.chkSecurity.Location = new System.Drawing.Point(12, 27);
            this.chkSecurity.Name = "chkSecurity";
            this.chkSecurity.Size = new System.Drawing.Size(106, 17);
            this.chkSecurity.TabIndex = 32;
            this.chkSecurity.Text = "Security Enabled";
            this.chkSecurity.UseVisualStyleBackColor = true;
            this.chkSecurity.CheckedChanged += new System.EventHandler(this.chkSecurity_CheckedChanged);
            // 
            // btnAvailNorm
            // 
            this.btnAvailNorm.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAvailNorm.Location = new System.Drawing.Point(479, 392);
            this.btnAvailNorm.Name = "btnAvailNorm";
            this.btnAvailNorm.Size = new System.Drawing.Size(50, 23);
            this.btnAvailNorm.TabIndex = 33;
            this.btnAvailNorm.Text = "Norm.";
            this.btnAvailNorm.UseVisualStyleBackColor = true;
            this.btnAvailNorm.Click += new System.EventHandler(this.btnAvailNorm_Click);
            // 
            // btnAvailHigh
            // 
            this.btnAvailHigh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAvailHigh.Location = new System.Drawing.Point(535, 392);
            this.btnAvailHigh.Name = "btnAvailHigh";
            this.btnAvailHigh.Size = new System.Drawing.Size(50, 23);
            this.btnAvailHigh.TabIndex = 34;
            this.btnAvailHigh.Text = "High";
            this.btnAvailHigh.UseVisualStyleBackColor = true;
            this.btnAvailHigh.Click += new System.EventHandler(this.btnAvailHigh_Click);
            // 
            // btnAvailMand
            // 
            this.btnAvailMand.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAvailMand.Location = new System.Drawing.Point(590, 392);
            this.btnAvailMand.Name = "btnAvailMand";
            this.btnAvailMand.Size = new System.Drawing.Size(50, 23);
            this.btnAvailMand.TabIndex = 35;
            this.btnAvailMand.Text = "Mand.";
            this.btnAvailMand.UseVisualStyleBackColor = true;
            this.btnAvailMand.Click += new System.EventHandler(this.btnAvailMand_Click);
            // 
            // btnDownMand
            // 
            this.btnDownMand.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDownMand.Location = new System.Drawing.Point(591, 479);
            this.btnDownMand.Name = "btnDownMand";
            this.btnDownMand.Size = new System.Drawing.Size(50, 23);
            this.btnDownMand.TabIndex = 38;
            this.btnDownMand.Text = "Mand.";
            this.btnDownMand.UseVisualStyleBackColor = true;
            this.btnDownMand.Click += new System.EventHandler(this.btnDownMand_Click);
            // 
            // btnDownHigh
            // 
            this.btnDownHigh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDownHigh.Location = new System.Drawing.Point(535, 479);
            this.btnDownHigh.Name = "btnDownHigh";
            this.btnDownHigh.Size = new System.Drawing.Size(50, 23);
            this.btnDownHigh.TabIndex = 37;
            this.btnDownHigh.Text = "High";
            this.btnDownHigh.UseVisualStyleBackColor = true;
            this.btnDownHigh.Click += new System.EventHandler(this.btnDownHigh_Click);
            // 
            // btnDownNorm
            // 
            this.btnDownNorm.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDownNorm.Location = new System.Drawing.Point(480, 479);
            this.btnDownNorm.Name = "btnDownNorm";
            this.btnDownNorm.Size = new System.Drawing.Size(50, 23);
            this.btnDownNorm.TabIndex = 36;
            this.btnDownNorm.Text = "Norm.";
            this.btnDownNorm.UseVisualStyleBackColor = true;
            this.btnDownNorm.Click += new System.EventHandler(this.btnDownNorm_Click);
            // 
            // btnNotifications
            // 
            this.btnNotifications.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnNotifications.Location = new System.Drawing.Point(480, 634);
            this.btnNotifications.Name = "btnNotifications";
            this.btnNotifications.Size = new System.Drawing.Size(161, 67);
            this.btnNotifications.TabIndex = 39;
            this.btnNotifications.Text = "Notifications";
            this.btnNotifications.UseVisualStyleBackColor = true;
            this.btnNotifications.Click += new System.EventHandler(this.btnNotifications_Click);
            // 
            // chkEnterprise
            // 
            this.chkEnterprise.AutoSize = true;
            this.chkEnterprise.Location = new System.Drawing.Point(124, 27);
            this.chkEnterprise.Name = "chkEnterprise";
            this.chkEnterprise.Size = new System.Drawing.Size(123, 17);
            this.chkEnterprise.TabIndex = 40;
            this.chkEnterprise.Text = "Enterprise Controlled";
            this.chkEnterprise.UseVisualStyleBackColor = true;
            this.chkEnterprise.CheckedChanged += new System.EventHandler(this.chkEnterprise_CheckedChanged);
            // 
            // chkClientsUpToDate
            // 
            this.chkClientsUpToDate.AutoSize = true;
            this.chkClientsUpToDate.Location = new System.Drawing.Point(254, 27);
            this.chkClientsUpToDate.Name = "chkClientsUpToDate";
            this.chkClientsUpToDate.Size = new System.Drawing.Size(108, 17);
            this.chkClientsUpToDate.TabIndex = 41;
            this.chkClientsUpToDate.Text = "Clients up to date";
            this.chkClientsUpToDate.UseVisualStyleBackColor = true;
            this.chkClientsUpToDate.CheckedChanged += new System.EventHandler(this.chkClientsUpToDate_CheckedChanged);
            // 
            // numericGraceMinutes
            // 
            this.numericGraceMinutes.Location = new System.Drawing.Point(369, 26);
            this.numericGraceMinutes.Name = "numericGraceMinutes";
            this.numericGraceMinutes.Size = new System.Drawing.Size(36, 20);
            this.numericGraceMinutes.TabIndex = 42;
            this.numericGraceMinutes.ValueChanged += new System.EventHandler(this.numericGraceMinutes_ValueChanged);
            // 
            // lblGraceMins
            // 
            this.lblGraceMins.AutoSize = true;
            this.lblGraceMins.Location = new System.Drawing.Point(411, 28);
            this.lblGraceMins.Name = "lblGraceMins";
            this.lblGraceMins.Size = new System.Drawing.Size(99, 13);
            this.lblGraceMins.TabIndex = 43;
            this.lblGraceMins.Text = "Grace Period (mins)";
            // 
            // btnSettings
            // 
            this.btnSettings.Location = new System.Drawing.Point(305, 51);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new System.Drawing.Size(67, 22);
            this.btnSettings.TabIndex = 44;
            this.btnSettings.Text = "Settings";
            this.btnSettings.UseVisualStyleBackColor = true;
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);
            // 
            // chkAlwaysOnTop
            // 
            this.chkAlwaysOnTop.AutoSize = true;
            this.chkAlwaysOnTop.Checked = true;
            this.chkAlwaysOnTop.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkAlwaysOnTop.Location = new System.Drawing.Point(517, 28);
            this.chkAlwaysOnTop.Name = "chkAlwaysOnTop";
            this.chkAlwaysOnTop.Size = new System.Drawing.Size(96, 17);
            this.chkAlwaysOnTop.TabIndex = 45;
            this.chkAlwaysOnTop.Text = "Always on Top";
            this.chkAlwaysOnTop.UseVisualStyleBackColor = true;
            this.chkAlwaysOnTop.CheckedChanged += new System.EventHandler(this.chkAlwaysOnTop_CheckedChanged);
            // 
            // txtCommand
            // 
            this.txtCommand.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCommand.Location = new System.Drawing.Point(12, 681);
            this.txtCommand.Name = "txtCommand";
            this.txtCommand.Size = new System.Drawing.Size(457, 20);
            this.txtCommand.TabIndex = 46;
            this.txtCommand.KeyUp += new System.Windows.Forms.KeyEventHandler(this.txtCommand_KeyUp);
            // 
            // FrmDebug
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(653, 713);
            this.Controls.Add(this.txtCommand);
            this.Controls.Add(this.chkAlwaysOnTop);
            this.Controls.Add(this.btnSettings);
            this.Controls.Add(this.lblGraceMins);
            this.Controls.Add(this.numericGraceMinutes);
            this.Controls.Add(this.chkClientsUpToDate);
            this.Controls.Add(this.chkEnterprise);
            this.Controls.Add(this.btnNotifications);
            this.Controls.Add(this.btnDownMand);
            this.Controls.Add(this.btnDownHigh);
            this.Controls.Add(this.btnDownNorm);
            this.Controls.Add(this.btnAvailMand);
            this.Controls.Add(this.btnAvailHigh);
            this.Controls.Add(this.btnAvailNorm);
            this.Controls.Add(this.chkSecurity);
            this.Controls.Add(this.lblCustomMsg);
            this.Controls.Add(this.btnRemoveDownloads);
            this.Controls.Add(this.btnClearConfig);
            this.Controls.Add(this.btnDisconnectClients);
            this.Controls.Add(this.btnAddClient);
            this.Controls.Add(this.lblUpdateCount);
            this.Controls.Add(this.btnClearV);
            this.Controls.Add(this.btnSetClient);
            this.Controls.Add(this.btnDownNotes);
            this.Controls.Add(this.btnDown);
            this.Controls.Add(this.btnAvailNotes);
            this.Controls.Add(this.btnAvail);
            this.Controls.Add(this.txtProgressMsg);
            this.Controls.Add(this.tbTotal);
            this.Controls.Add(this.tbDown);
            this.Controls.Add(this.cbProduct);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cbState);
            this.Controls.Add(this.btnConf);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.rtbLog);
            this.Controls.Add(this.btnBackup);
            this.Controls.Add(this.btnOlp);
            this.Controls.Add(this.btnPos);
            this.Controls.Add(this.btnGeneral);
            this.Controls.Add(this.mainMenuStrip);
            this.MinimumSize = new System.Drawing.Size(669, 752);
            this.Name = "FrmDebug";
            this.Text = "FrmDebug";
            this.Load += new System.EventHandler(this.FrmDebug_Load);
            this.mainMenuStrip.ResumeLayout(false);
            this.mainMenuStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbTotal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericGraceMinutes)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnGeneral;
        private System.Windows.Forms.Button btnPos;
        private System.Windows.Forms.Button btnOlp;
        private System.Windows.Forms.Button btnBackup;
        private System.Windows.Forms.RichTextBox rtbLog;
        private System.Windows.Forms.Button btnClear;
        private System.Windows.Forms.Button btnConf;
        private System.Windows.Forms.MenuStrip mainMenuStrip;
        private System.Windows.Forms.ComboBox cbState;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cbProduct;
        private System.Windows.Forms.TrackBar tbDown;
        private System.Windows.Forms.TrackBar tbTotal;
        private System.Windows.Forms.TextBox txtProgressMsg;
        private System.Windows.Forms.Button btnAvail;
        private System.Windows.Forms.Button btnAvailNotes;
        private System.Windows.Forms.Button btnDown;
        private System.Windows.Forms.Button btnDownNotes;
        private System.Windows.Forms.Button btnSetClient;
        private System.Windows.Forms.Button btnClearV;
        private System.Windows.Forms.Label lblUpdateCount;
        private System.Windows.Forms.Button btnAddClient;
        private System.Windows.Forms.Button btnDisconnectClients;
        private System.Windows.Forms.Button btnClearConfig;
        private System.Windows.Forms.Button btnRemoveDownloads;
        private System.Windows.Forms.ToolStripMenuItem languagesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deDEToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem enAUToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem enCAToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem enGBToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem enUSToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem esESToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem frBEToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem frFRToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem frCAToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem nlBEToolStripMenuItem;
        private System.Windows.Forms.Label lblCustomMsg;
        private System.Windows.Forms.ToolStripMenuItem setInstallInProgressToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem posInProgressToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem olpInProgressToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem onlineBackupInProgressToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem noneInProgressToolStripMenuItem;
        private System.Windows.Forms.CheckBox chkSecurity;
        private System.Windows.Forms.Button btnAvailNorm;
        private System.Windows.Forms.Button btnAvailHigh;
        private System.Windows.Forms.Button btnAvailMand;
        private System.Windows.Forms.Button btnDownMand;
        private System.Windows.Forms.Button btnDownHigh;
        private System.Windows.Forms.Button btnDownNorm;
        private System.Windows.Forms.Button btnNotifications;
        private System.Windows.Forms.CheckBox chkEnterprise;
        private System.Windows.Forms.CheckBox chkClientsUpToDate;
        private System.Windows.Forms.NumericUpDown numericGraceMinutes;
        private System.Windows.Forms.Label lblGraceMins;
        private System.Windows.Forms.Button btnSettings;
        private System.Windows.Forms.CheckBox chkAlwaysOnTop;
        private System.Windows.Forms.TextBox txtCommand;


    }
}
