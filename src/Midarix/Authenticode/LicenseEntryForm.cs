/*
 * Collects a license token by clipboard paste or file load and submits it to the ControlState
 * supplied by the caller. If that object reports no verify error, the token is saved and a fresh
 * ControlState confirms activation before the dialog closes with an OK result. Error text goes to
 * the red status label, and the read-only box shows the saved license text, which can be copied.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using App.Licensing;

namespace Midarix.Authenticode
{
    public class LicenseEntryForm : Form
    {
        /// <summary>
        /// Only the two-argument constructor sets this, so OnVerify needs that constructor.
        /// </summary>
        readonly ControlState _license;
        readonly string _buyUrl;

        System.ComponentModel.IContainer components;
        System.Windows.Forms.Label lblTitle;
        System.Windows.Forms.Label lblHint;
        System.Windows.Forms.TextBox _txtToken;
        System.Windows.Forms.Button _btnPaste;
        System.Windows.Forms.Button _btnBrowse;
        System.Windows.Forms.Button _btnVerify;
        System.Windows.Forms.Button _btnBuy;
        System.Windows.Forms.Label lblMachine;
        System.Windows.Forms.TextBox _txtMachine;
        System.Windows.Forms.Button _btnCopyMachine;
        System.Windows.Forms.Label _lblStatus;

        public LicenseEntryForm()
        {
            InitializeComponent();
        }

        public LicenseEntryForm(ControlState license, string buyUrl) : this()
        {
            _license = license;
            _buyUrl = buyUrl ?? "";
            // Null becomes empty text, which leaves the Copy button inert.
            _txtMachine.Text = LicenseState.SavedLicenseText ?? "";
        }

        void OnBuy(object s, EventArgs e)
        {
            // A blank URL makes the Buy button do nothing.
            if (string.IsNullOrWhiteSpace(_buyUrl)) return;
            System.Diagnostics.Process.Start(_buyUrl);
        }

        void OnPaste(object s, EventArgs e)
        {
            if (Clipboard.ContainsText()) _txtToken.Text = Clipboard.GetText();
        }

        void OnBrowse(object s, EventArgs e)
        {
            using (var dlg = new OpenFileDialog { Filter = "Token / JSON|*.token;*.json|All files|*.*" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _txtToken.Text = File.ReadAllText(dlg.FileName);
            }
        }

        void OnVerify(object s, EventArgs e)
        {
            // Trimming makes a whitespace-only paste count as empty.
            var text = (_txtToken.Text ?? "").Trim();
            if (text.Length == 0) { _lblStatus.Text = "Please paste your License Token first."; return; }

            _license.Edition      = Edition.Default;
            _license.LicenseToken = text;
            // A nonzero error returns before Save, so nothing is persisted.
            if (_license.VerifyError != 0)
            {
                _lblStatus.Text = "License verification failed. Error #" + _license.VerifyError;
                return;
            }

            _license.Save();
            // A separate object rechecks after saving, and it must pass both IsCoreValid and a
            // Valid VerifyError.
            var check = new ControlState("NGWSA") { Edition = Edition.Default };
            bool ok = check.IsCoreValid();
            if (!ok || check.VerifyError != LicenseStatus.Valid)
            {
                _lblStatus.Text = "Activation failed.";
                return;
            }

            // The trial state of the check object picks which StringTable message is shown.
            MessageBox.Show(this, check.InTrial() ? StringTable.GetString(3767) : StringTable.GetString(3619), "MIDARIX-A", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Lets the caller of ShowDialog tell activation from cancel.
            DialogResult = DialogResult.OK;
            Close();
        }

        void OnCopyFingerprint(object s, EventArgs e)
        {
            // The true argument keeps the text on the clipboard after the application exits.
            if (!string.IsNullOrWhiteSpace(_txtMachine.Text))
                Clipboard.SetDataObject(_txtMachine.Text, true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) components?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// AcceptButton makes Enter run OnVerify.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseEntryForm));
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblHint = new System.Windows.Forms.Label();
            this._txtToken = new System.Windows.Forms.TextBox();
            this._btnPaste = new System.Windows.Forms.Button();
            this._btnBrowse = new System.Windows.Forms.Button();
            this._btnVerify = new System.Windows.Forms.Button();
            this._btnBuy = new System.Windows.Forms.Button();
            this.lblMachine = new System.Windows.Forms.Label();
            this._txtMachine = new System.Windows.Forms.TextBox();
            this._btnCopyMachine = new System.Windows.Forms.Button();
            this._lblStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F,
                System.Drawing.FontStyle.Bold);
            this.lblTitle.Location = new System.Drawing.Point(16, 12);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(520, 28);
            this.lblTitle.TabIndex = 10;
            this.lblTitle.Text = "MIDARIX-A Pro License";
            // 
            // lblHint
            // 
            this.lblHint.Location = new System.Drawing.Point(16, 44);
            this.lblHint.Name = "lblHint";
            this.lblHint.Size = new System.Drawing.Size(520, 36);
            this.lblHint.TabIndex = 9;
            this.lblHint.Text = "Paste the License Token emailed after purchase, or load it from a file.  The token is bound to this machine.";
            // 
            // _txtToken
            // 
            this._txtToken.Location = new System.Drawing.Point(16, 124);
            this._txtToken.Multiline = true;
            this._txtToken.Name = "_txtToken";
            this._txtToken.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this._txtToken.Size = new System.Drawing.Size(520, 90);
            this._txtToken.TabIndex = 6;
            // 
            // _btnPaste
            // 
            this._btnPaste.Location = new System.Drawing.Point(16, 88);
            this._btnPaste.Name = "_btnPaste";
            this._btnPaste.Size = new System.Drawing.Size(150, 28);
            this._btnPaste.TabIndex = 8;
            this._btnPaste.Text = "Paste from clipboard";
            this._btnPaste.Click += new System.EventHandler(this.OnPaste);
            // 
            // _btnBrowse
            // 
            this._btnBrowse.Location = new System.Drawing.Point(176, 88);
            this._btnBrowse.Name = "_btnBrowse";
            this._btnBrowse.Size = new System.Drawing.Size(130, 28);
            this._btnBrowse.TabIndex = 7;
            this._btnBrowse.Text = "Load from file...";
            this._btnBrowse.Click += new System.EventHandler(this.OnBrowse);
            // 
            // _btnVerify
            // 
            this._btnVerify.Location = new System.Drawing.Point(16, 224);
            this._btnVerify.Name = "_btnVerify";
            this._btnVerify.Size = new System.Drawing.Size(130, 30);
            this._btnVerify.TabIndex = 5;
            this._btnVerify.Text = "Verify && Activate";
            this._btnVerify.Click += new System.EventHandler(this.OnVerify);
            // 
            // _btnBuy
            // 
            this._btnBuy.Location = new System.Drawing.Point(156, 224);
            this._btnBuy.Name = "_btnBuy";
            this._btnBuy.Size = new System.Drawing.Size(130, 30);
            this._btnBuy.TabIndex = 4;
            this._btnBuy.Text = "Buy a license";
            this._btnBuy.Click += new System.EventHandler(this.OnBuy);
            // 
            // lblMachine
            // 
            this.lblMachine.Location = new System.Drawing.Point(16, 268);
            this.lblMachine.Name = "lblMachine";
            this.lblMachine.Size = new System.Drawing.Size(520, 20);
            this.lblMachine.TabIndex = 3;
            this.lblMachine.Text = " ";
            // 
            // _txtMachine
            // 
            this._txtMachine.Location = new System.Drawing.Point(16, 290);
            this._txtMachine.Name = "_txtMachine";
            this._txtMachine.ReadOnly = true;
            this._txtMachine.Size = new System.Drawing.Size(380, 20);
            this._txtMachine.TabIndex = 2;
            // 
            // _btnCopyMachine
            // 
            this._btnCopyMachine.Location = new System.Drawing.Point(406, 288);
            this._btnCopyMachine.Name = "_btnCopyMachine";
            this._btnCopyMachine.Size = new System.Drawing.Size(130, 26);
            this._btnCopyMachine.TabIndex = 1;
            this._btnCopyMachine.Text = "Copy";
            this._btnCopyMachine.Click += new System.EventHandler(this.OnCopyFingerprint);
            // 
            // _lblStatus
            // 
            this._lblStatus.ForeColor = System.Drawing.Color.DarkRed;
            this._lblStatus.Location = new System.Drawing.Point(16, 324);
            this._lblStatus.Name = "_lblStatus";
            this._lblStatus.Size = new System.Drawing.Size(520, 40);
            this._lblStatus.TabIndex = 0;
            // 
            // LicenseEntryForm
            // 
            this.AcceptButton = this._btnVerify;
            this.ClientSize = new System.Drawing.Size(554, 372);
            this.Controls.Add(this._lblStatus);
            this.Controls.Add(this._btnCopyMachine);
            this.Controls.Add(this._txtMachine);
            this.Controls.Add(this.lblMachine);
            this.Controls.Add(this._btnBuy);
            this.Controls.Add(this._btnVerify);
            this.Controls.Add(this._txtToken);
            this.Controls.Add(this._btnBrowse);
            this.Controls.Add(this._btnPaste);
            this.Controls.Add(this.lblHint);
            this.Controls.Add(this.lblTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LicenseEntryForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MIDARIX-A Pro License";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
