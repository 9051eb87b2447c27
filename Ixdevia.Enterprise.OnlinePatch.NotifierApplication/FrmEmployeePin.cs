/*
 * Asks a user to pick an employee and enter a PIN, then records whether the storage confirms
 * upgrade rights. On load the form localizes its text, aligns labels and inputs, and fills the
 * combo box from the storage's sorted employee list. Both text-change handlers enable OK only when
 * the PIN is non-empty and the typed name exactly matches a list entry. Callers read IsPinProvided
 * and IsPinValid once ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Permissions;
using Ixdevia.Enterprise.OnlinePatch.Log;
using System.ComponentModel;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Properties;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
   [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
   public class FrmEmployeePin : Form
   {
      private static readonly ITracer Log = new OnlinePatchTrace("Notifier.FrmEmployeePin", "FrmEmployeePin");
      private readonly IEmployeePinStorage _pinStorage;

      private IContainer components;
      private Button btnOk;
      private Label lblInputPin;
      private TextBox txtPIN;
      private Button btnCancel;
      private Label lblSelectEmployee;
      private Label lblInvalidEmployee;
      private ComboBox cmbEmployeeList;

      /// <summary>
      /// Stays false unless OK is clicked and HasUpgradeRights returns true.
      /// </summary>
      public bool IsPinValid{ get; private set; }

      public bool IsPinProvided{ get; private set; }

      public FrmEmployeePin(IEmployeePinStorage pinStorage)
      {
         if (pinStorage == null)
         {
            throw new ArgumentNullException("pinStorage");
         }
         _pinStorage = pinStorage;
         InitializeComponent();
         Icon = Resources.Ixdevia;
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing && components != null)
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// OK starts disabled, and the PIN box is masked and limited to 4 characters; both buttons
      /// carry a DialogResult, so either click closes a modal ShowDialog.
      /// </summary>
      private void InitializeComponent()
      {
         this.btnOk = new System.Windows.Forms.Button();
         this.lblInputPin = new System.Windows.Forms.Label();
         this.txtPIN = new System.Windows.Forms.TextBox();
         this.btnCancel = new System.Windows.Forms.Button();
         this.lblSelectEmployee = new System.Windows.Forms.Label();
         this.cmbEmployeeList = new System.Windows.Forms.ComboBox();
         this.lblInvalidEmployee = new System.Windows.Forms.Label();
         this.SuspendLayout();
         // 
         // btnOk
         // 
         this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
         this.btnOk.Enabled = false;
         this.btnOk.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.btnOk.Location = new System.Drawing.Point(265, 122);
         this.btnOk.Name = "btnOk";
         this.btnOk.Size = new System.Drawing.Size(75, 26);
         this.btnOk.TabIndex = 2;
         this.btnOk.Text = TrayNotifierMessages.Ok;
         this.btnOk.UseVisualStyleBackColor = true;
         this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
         // 
         // lblInputPin
         // 
         this.lblInputPin.AutoSize = true;
         this.lblInputPin.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.lblInputPin.Location = new System.Drawing.Point(4, 77);
         this.lblInputPin.Name = "lblInputPin";
         this.lblInputPin.Size = new System.Drawing.Size(163, 18);
         this.lblInputPin.TabIndex = 5;
         this.lblInputPin.Text = "Enter your PIN number";
         this.lblInputPin.TextAlign = System.Drawing.ContentAlignment.TopRight;
         // 
         // txtPIN
         // 
         this.txtPIN.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.txtPIN.Location = new System.Drawing.Point(170, 74);
         this.txtPIN.MaxLength = 4;
         this.txtPIN.Name = "txtPIN";
         this.txtPIN.PasswordChar = '•';
         this.txtPIN.Size = new System.Drawing.Size(253, 26);
         this.txtPIN.TabIndex = 1;
         this.txtPIN.TextChanged += new System.EventHandler(this.txtPIN_TextChanged);
         // 
         // btnCancel
         // 
         this.btnCancel.AutoSize = true;
         this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
         this.btnCancel.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.btnCancel.Location = new System.Drawing.Point(348, 122);
         this.btnCancel.Name = "btnCancel";
         this.btnCancel.Size = new System.Drawing.Size(75, 28);
         this.btnCancel.TabIndex = 3;
         this.btnCancel.Text = TrayNotifierMessages.Cancel;
         this.btnCancel.UseVisualStyleBackColor = true;
         this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
         // 
         // lblSelectEmployee
         // 
         this.lblSelectEmployee.AutoSize = true;
         this.lblSelectEmployee.Font = new System.Drawing.Font("Arial", 12F);
         this.lblSelectEmployee.Location = new System.Drawing.Point(41, 28);
         this.lblSelectEmployee.Name = "lblSelectEmployee";
         this.lblSelectEmployee.Size = new System.Drawing.Size(126, 18);
         this.lblSelectEmployee.TabIndex = 4;
         this.lblSelectEmployee.Text = "Select Employee";
         this.lblSelectEmployee.TextAlign = System.Drawing.ContentAlignment.TopRight;
         // 
         // cmbEmployeeList
         // 
         this.cmbEmployeeList.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
         this.cmbEmployeeList.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
         this.cmbEmployeeList.Font = new System.Drawing.Font("Arial", 12F);
         this.cmbEmployeeList.FormattingEnabled = true;
         this.cmbEmployeeList.Location = new System.Drawing.Point(170, 25);
         this.cmbEmployeeList.Name = "cmbEmployeeList";
         this.cmbEmployeeList.Size = new System.Drawing.Size(253, 26);
         this.cmbEmployeeList.TabIndex = 0;
         this.cmbEmployeeList.TextChanged += new System.EventHandler(this.cmbEmployee_TextChanged);
         // 
         // lblInvalidEmployee
         // 
         this.lblInvalidEmployee.AutoSize = true;
         this.lblInvalidEmployee.Font = new System.Drawing.Font("Arial", 9F);
         this.lblInvalidEmployee.ForeColor = System.Drawing.Color.Red;
         this.lblInvalidEmployee.Location = new System.Drawing.Point(170, 51);
         this.lblInvalidEmployee.Name = "lblInvalidEmployee";
         this.lblInvalidEmployee.Size = new System.Drawing.Size(177, 15);
         this.lblInvalidEmployee.TabIndex = 0;
         this.lblInvalidEmployee.Text = "There are no records to display";
         // 
         // FrmEmployeePin
         // 
         this.AcceptButton = this.btnOk;
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.CancelButton = this.btnCancel;
         this.ClientSize = new System.Drawing.Size(431, 156);
         this.Controls.Add(this.cmbEmployeeList);
         this.Controls.Add(this.lblSelectEmployee);
         this.Controls.Add(this.btnCancel);
         this.Controls.Add(this.txtPIN);
         this.Controls.Add(this.lblInputPin);
         this.Controls.Add(this.btnOk);
         this.Controls.Add(this.lblInvalidEmployee);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "FrmEmployeePin";
         this.ShowInTaskbar = false;
         this.Text = "Ixdevia Authentication";
         this.Load += new System.EventHandler(this.frmPIN_Load);
         this.Activated += new System.EventHandler(this.FrmEmployeePin_Activated);
         this.ResumeLayout(false);
         this.PerformLayout();
      }


      private void frmPIN_Load(object sender, EventArgs args)
      {
         Log.Debug("PIN dialog: Load");

         Text = Strings.Get("Authentication");

         btnOk.Text = Strings.Get("Ok");
         btnCancel.Text = Strings.Get("Cancel");
         lblSelectEmployee.Text = Strings.Get("SelectEmployee");
         lblInputPin.Text = Strings.Get("EnterPIN");
         lblInvalidEmployee.Text = Strings.Get("NoRecordsFound");

         // Right-aligns the buttons: with Width 450 and 75-wide buttons, Cancel lands at 365 and
         // OK at 285.
         btnCancel.Left = Width - btnCancel.Width - 10;
         btnOk.Left = btnCancel.Left - btnOk.Width - 5;

         // Right-aligns both labels on a shared edge: widths 126 and 163 give an edge at 167, so
         // the labels start at 41 and 4 and the inputs at 172.
         int maxWidth = Math.Max(lblSelectEmployee.Width, lblInputPin.Width);
         int labelsRightBorder = maxWidth + 4;
         lblSelectEmployee.Left = labelsRightBorder - lblSelectEmployee.Width;
         lblInputPin.Left = labelsRightBorder - lblInputPin.Width;
         cmbEmployeeList.Left = lblInvalidEmployee.Left = txtPIN.Left = labelsRightBorder + 5;
         cmbEmployeeList.Width = txtPIN.Width = Width - labelsRightBorder - 20;
         lblInvalidEmployee.Visible = false;

         cmbEmployeeList.Focus();

         List<string> list = _pinStorage.GetSortedEmployees();

         // On a null or empty list the combo stays empty, emp resolves to "", and OK can never be
         // enabled.
         if (list != null && list.Count > 0)
         {
            var data = new BindingSource { DataSource = list };

            cmbEmployeeList.DataSource = data;

            // Preselecting the first entry fills the combo text, so typing a PIN alone can enable
            // OK.
            cmbEmployeeList.SelectedIndex = 0;
         }

      }

      void FrmEmployeePin_Activated(object sender, EventArgs e)
      {
         this.cmbEmployeeList.Focus();
      }

      private void txtPIN_TextChanged(object sender, EventArgs e)
      {
         // FindStringExact ignores case, so a differently cased but complete name still counts as
         // a match.
         string emp = cmbEmployeeList.Items.Count > 0 ? cmbEmployeeList.Text : "";
         this.btnOk.Enabled = txtPIN.Text.Length >= 1 && emp.Length >= 1 &&
                              cmbEmployeeList.FindStringExact(cmbEmployeeList.Text) > -1;


      }


      private void btnOk_Click(object sender, EventArgs e)
      {
         string emp = cmbEmployeeList.Items.Count > 0 ? cmbEmployeeList.Text : "";
         IsPinProvided = true;
         IsPinValid = _pinStorage.HasUpgradeRights(txtPIN.Text, emp);
         Log.Debug("PIN dialog: OK, emp = {0} valid = {1}", emp, IsPinValid);
      }

      private void btnCancel_Click(object sender, EventArgs e)
      {
         Log.Debug("PIN dialog: Cancel");
         // IsPinValid is left as it was.
         IsPinProvided = false;
      }

      private void cmbEmployee_TextChanged(object sender, EventArgs e)
      {
         cmbEmployeeList.DroppedDown = false;
         // FindString is a prefix match, so the warning shows only when the text begins no entry.
         var index = cmbEmployeeList.FindString(cmbEmployeeList.Text);
         lblInvalidEmployee.Visible = index < 0 && cmbEmployeeList.Text.Length > 0;
         string emp = cmbEmployeeList.Items.Count > 0 ? cmbEmployeeList.Text : "";
         this.btnOk.Enabled = txtPIN.Text.Length >= 1 && emp.Length >= 1 &&
                              cmbEmployeeList.FindStringExact(cmbEmployeeList.Text) > -1;

      }
   }
   
}
