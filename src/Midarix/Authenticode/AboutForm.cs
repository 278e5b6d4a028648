/*
 * Builds a fixed-size dialog that shows the running assembly's version, a certificate summary read
 * from a ControlState license store, and the saved default key, with a button that copies that key
 * to the clipboard. The constructor creates the controls first and only then fills their text.
 * GetCertificateSummary catches every exception and falls back to a short message chosen by
 * LicenseState.IsTrialMode. The copy handler checks for the same placeholder text the constructor
 * writes, so the two strings must stay identical.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using App.Licensing;

namespace Midarix.Authenticode
{
    /// <summary>
    /// IXDETRA About dialog showing version and a few details.
    /// </summary>
    public class AboutForm : Form
    {
        private System.ComponentModel.IContainer components;

        private Panel           headerPanel;
        private Label           titleLabel;
        private Label           infoLabel;
        private GroupBox        certificateGroupBox;
        private Label           certificateLabel;
        private Label           defaultKeyLabel;
        private TextBox         defaultKeyTextBox;
        private Button          copyKeyButton;
        private Button          okButton;

        public AboutForm()
        {
            // This must run before the text assignments below, because it creates the labels and
            // text box they write to.
            InitializeComponent();

            // Derive version from assembly (AssemblyVersion)
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            infoLabel.Text =
                "IXDETRA" + Environment.NewLine +
                "Version: " + (version != null ? version.ToString() : "") + Environment.NewLine +
                Environment.NewLine +
                "This program signs assemblies with Authenticode signature," + Environment.NewLine +
                Environment.NewLine +
                "signing.example.";

            certificateLabel.Text = GetCertificateSummary();
            // This placeholder is matched exactly in CopyKeyButton_Click to refuse copying it.
            defaultKeyTextBox.Text = string.IsNullOrWhiteSpace(LicenseState.SavedLicenseText) ? "No default signing key set." : LicenseState.SavedLicenseText;

            // Load the icon from the application directory if present
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IXDETRA.ico");
            // A file icon replaces the resource icon set in InitializeComponent, and a missing
            // file keeps the resource icon.
            if (File.Exists(iconPath))
                Icon = new Icon(iconPath);
        }

        private static string GetCertificateSummary()
        {
            try
            {
                ControlState license = new ControlState("Microsoft Enhanced RSA and AES Cryptographic Provider");
                license.Edition = Edition.Default;
                license.Open();
                // The null fallback keeps the Length checks below from throwing.
                string user = license.GetValue("User", "") ?? "";
                string corp = license.GetValue("Corp", "") ?? "";
                string expires = "";
                // If reading Expires fails, expires stays empty and the Expires line is left out,
                // rather than the whole summary dropping to the outer catch.
                try { expires = license.Expires.ToString(); } catch { }

                // Trial mode or an assigned license gives the short form, which adds only
                // non-empty fields. For example, user "A" and an empty corp give "Using assigned
                // certificate." plus "User: A". Otherwise every field is listed, with "(none)" for
                // empty ones.
                if (LicenseState.IsTrialMode || license.IsAssigned())
                {
                    return "Using assigned certificate." + (user.Length > 0 ? Environment.NewLine + "User: " + user : "") + (corp.Length > 0 ? Environment.NewLine + "Corp: " + corp : "");
                }
                return "Certificate" + Environment.NewLine + "User: " + (user.Length == 0 ? "(none)" : user) + Environment.NewLine + "Corp: " + (corp.Length == 0 ? "(none)" : corp) + (expires.Length == 0 ? "" : Environment.NewLine + "Expires: " + expires);
            }
            catch
            {
                return LicenseState.IsTrialMode ? "Using assigned certificate." : "Certificate information unavailable.";
            }
        }

        private void CopyKeyButton_Click(object sender, EventArgs e)
        {
            string key = (defaultKeyTextBox.Text ?? "").Trim();
            if (key.Length == 0 || key == "No default signing key set.")
            {
                MessageBox.Show(this, "No default key to copy.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Passing true keeps the text on the clipboard after the application exits.
                Clipboard.SetDataObject(key, true);
                MessageBox.Show(this, "Default key copied to clipboard.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Copy failed:" + Environment.NewLine + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// okButton also carries DialogResult.OK, which closes a modal dialog by itself, and
        /// Close() covers a form opened non-modally.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (components != null) { components.Dispose(); } }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));

            // Controls
            headerPanel = new Panel();
            titleLabel = new Label();
            infoLabel = new Label();
            certificateGroupBox = new GroupBox();
            certificateLabel = new Label();
            defaultKeyLabel = new Label();
            defaultKeyTextBox = new TextBox();
            copyKeyButton = new Button();
            okButton = new Button();
            headerPanel.SuspendLayout();
            certificateGroupBox.SuspendLayout();
            SuspendLayout();

            // 
            // headerPanel
            // 
            headerPanel.BackColor = System.Drawing.Color.FromArgb(18, 32, 56);
            headerPanel.Controls.Add(titleLabel);
            headerPanel.Location = new System.Drawing.Point(0, 0);
            headerPanel.Name = "headerPanel";
            headerPanel.Size = new System.Drawing.Size(409, 55);
            headerPanel.TabIndex = 0;
            // 
            // titleLabel
            // 
            titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            titleLabel.ForeColor = System.Drawing.Color.White;
            titleLabel.Location = new System.Drawing.Point(14, 16);
            titleLabel.Name = "titleLabel";
            titleLabel.Size = new System.Drawing.Size(245, 25);
            titleLabel.TabIndex = 0;
            titleLabel.Text = "IXDETRA";
            // 
            // infoLabel
            // 
            infoLabel.Location = new System.Drawing.Point(14, 68);
            infoLabel.Name = "infoLabel";
            infoLabel.Size = new System.Drawing.Size(367, 110);
            infoLabel.TabIndex = 1;
            // 
            // certificateGroupBox
            // 
            certificateGroupBox.Controls.Add(certificateLabel);
            certificateGroupBox.Location = new System.Drawing.Point(14, 165);
            certificateGroupBox.Name = "certificateGroupBox";
            certificateGroupBox.Size = new System.Drawing.Size(367, 76);
            certificateGroupBox.TabIndex = 2;
            certificateGroupBox.TabStop = false;
            certificateGroupBox.Text = "Certificate";
            // 
            // certificateLabel
            // 
            certificateLabel.Location = new System.Drawing.Point(10, 19);
            certificateLabel.Name = "certificateLabel";
            certificateLabel.Size = new System.Drawing.Size(346, 50);
            certificateLabel.TabIndex = 0;
            certificateLabel.Text = "";
            // 
            // defaultKeyLabel
            // 
            defaultKeyLabel.AutoSize = true;
            defaultKeyLabel.Location = new System.Drawing.Point(14, 254);
            defaultKeyLabel.Name = "defaultKeyLabel";
            defaultKeyLabel.Size = new System.Drawing.Size(117, 13);
            defaultKeyLabel.TabIndex = 3;
            defaultKeyLabel.Text = "Default sign key:";
            // 
            // defaultKeyTextBox
            // 
            defaultKeyTextBox.Location = new System.Drawing.Point(14, 274);
            defaultKeyTextBox.Name = "defaultKeyTextBox";
            defaultKeyTextBox.ReadOnly = true;
            defaultKeyTextBox.Size = new System.Drawing.Size(250, 20);
            defaultKeyTextBox.TabIndex = 2;
            // 
            // copyKeyButton
            // 
            copyKeyButton.Location = new System.Drawing.Point(270, 272);
            copyKeyButton.Name = "copyKeyButton";
            copyKeyButton.Size = new System.Drawing.Size(111, 26);
            copyKeyButton.TabIndex = 1;
            copyKeyButton.Text = "Copy [Key]";
            copyKeyButton.Click += CopyKeyButton_Click;
            // 
            // okButton
            // 
            okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            okButton.Location = new System.Drawing.Point(281, 340);
            okButton.Name = "okButton";
            okButton.Size = new System.Drawing.Size(100, 28);
            okButton.TabIndex = 0;
            okButton.Text = "&OK";
            okButton.Click += OkButton_Click;
            // 
            // AboutForm
            // 
            AcceptButton = okButton;
            ClientSize = new System.Drawing.Size(410, 386);
            Controls.Add(okButton);
            Controls.Add(copyKeyButton);
            Controls.Add(defaultKeyTextBox);
            Controls.Add(defaultKeyLabel);
            Controls.Add(certificateGroupBox);
            Controls.Add(infoLabel);
            Controls.Add(headerPanel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "About IXDETRA";
            headerPanel.ResumeLayout(false);
            certificateGroupBox.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
