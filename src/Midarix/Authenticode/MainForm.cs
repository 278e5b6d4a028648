using System;
using System.Windows.Forms;
using App.Licensing;
using Midarix.Authenticode.Services;

namespace Midarix.Authenticode
{
    /// <summary>
    /// The main window: licence, certificates, files to sign or verify, report, timestamp
    /// servers, updates and About.
    /// </summary>
    public class MainForm : Form
    {
        private LicenseGate gate;

        private Label           statusLabel;
        private StatusControl   statusControl;
        private TextBox         licenseCodeTextBox;
        private Button          activateButton;
        private Label           certificatesLabel;
        private ListBox         certificatesListBox;
        private Label           filesLabel;
        private ListBox         filesListBox;
        private Button          addFilesButton;
        private Button          clearFilesButton;
        private Button          signButton;
        private Button          verifyButton;
        private Button          reportButton;
        private TextBox         outputTextBox;
        private Label           serversLabel;
        private ListBox         serversListBox;
        private TextBox         serverTextBox;
        private Button          addServerButton;
        private Button          removeServerButton;
        private Button          testServerButton;
        private Button          checkUpdateButton;
        private CheckBox        autoUpdateCheckBox;
        private Button          aboutButton;

        public MainForm(LicenseGate gate)
        {
            InitializeComponent();
            this.gate = gate;
            Text = "IXDETRA " + AssemblyVersionInfo.VersionString;
            statusLabel.Text = (gate.IsTrial ? "Trial. " : "") + gate.StatusText;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            foreach (CertificateInfo certificate in CertificateStore.GetCertificates())
                certificatesListBox.Items.Add(certificate);
            ReloadServers();
            autoUpdateCheckBox.Checked = UpdateChecker.AutoUpdateEnabled;
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            if (UpdateChecker.AutoUpdateEnabled && UpdateChecker.IsEvaluationExpired())
                CheckForUpdates();
        }

        private void ActivateButton_Click(object sender, EventArgs e)
        {
            LicenseGate result = LicenseGate.Activate(licenseCodeTextBox.Text);
            if (result.IsLicensed)
                gate = result;
            statusLabel.Text = result.StatusText;
        }

        private void AddFilesButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    filesListBox.Items.AddRange(dialog.FileNames);
            }
        }

        private void ClearFilesButton_Click(object sender, EventArgs e)
        {
            filesListBox.Items.Clear();
        }

        private void SignButton_Click(object sender, EventArgs e)
        {
            string[] files = new string[filesListBox.Items.Count];
            filesListBox.Items.CopyTo(files, 0);
            outputTextBox.Clear();
            // As in batch mode, a trial run over the per-run file limit is refused as a whole.
            if (gate.IsTrial && files.Length > gate.TrialFilesPerRun)
            {
                outputTextBox.Text = "The trial signs at most " + gate.TrialFilesPerRun + " files at once.";
                return;
            }
            CertificateInfo certificate = certificatesListBox.SelectedItem as CertificateInfo;
            try
            {
                ShowResult(ToolRunner.RunWithFiles(certificate == null ? "" : certificate.Thumbprint, files, "", "", "", ""));
            }
            catch (InvalidOperationException x)
            {
                outputTextBox.AppendText(x.Message);
            }
        }

        private void VerifyButton_Click(object sender, EventArgs e)
        {
            outputTextBox.Clear();
            try
            {
                foreach (string file in filesListBox.Items)
                    ShowResult(ToolRunner.RunVerify(file));
            }
            catch (InvalidOperationException x)
            {
                outputTextBox.AppendText(x.Message);
            }
        }

        private void ShowResult(ProcessResult result)
        {
            outputTextBox.AppendText(result.Output + Environment.NewLine);
            if (!result.Succeeded)
                outputTextBox.AppendText(ToolRunner.ClassifyFailure(result.Output) + Environment.NewLine);
        }

        private void ReportButton_Click(object sender, EventArgs e)
        {
            if (filesListBox.Items.Count == 0) return;
            string path = ReportWriter.WriteReport((string)filesListBox.Items[0], outputTextBox.Lines);
            MessageBox.Show(this, "Report written to:" + Environment.NewLine + path, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ReloadServers()
        {
            serversListBox.Items.Clear();
            foreach (string server in TimestampServers.GetAllServers())
                serversListBox.Items.Add(server);
        }

        private void AddServerButton_Click(object sender, EventArgs e)
        {
            TimestampServers.AddServer(serverTextBox.Text);
            ReloadServers();
        }

        private void RemoveServerButton_Click(object sender, EventArgs e)
        {
            string server = serversListBox.SelectedItem as string;
            if (server == null) return;
            TimestampServers.RemoveServer(server);
            ReloadServers();
        }

        private void TestServerButton_Click(object sender, EventArgs e)
        {
            string server = serversListBox.SelectedItem as string;
            if (server == null) return;
            string reachable = TimestampServers.TestServer(server);
            string timestamp = TimestampClient.RequestTimestamp(server);
            MessageBox.Show(this, reachable + Environment.NewLine + timestamp, Text, MessageBoxButtons.OK, TimestampClient.IsErrorResult(timestamp) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        private void CheckUpdateButton_Click(object sender, EventArgs e)
        {
            CheckForUpdates();
        }

        private void CheckForUpdates()
        {
            UpdateResult result = UpdateChecker.CheckForUpdate();
            if (!result.Succeeded)
                MessageBox.Show(this, result.ErrorMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (result.IsNewer)
                MessageBox.Show(this, "Version " + result.LatestVersion + " is available:" + Environment.NewLine + result.DownloadUrl + Environment.NewLine + Environment.NewLine + result.Changelog, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(this, "Version " + result.CurrentVersion + " is up to date.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void AutoUpdateCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            UpdateChecker.AutoUpdateEnabled = autoUpdateCheckBox.Checked;
        }

        private void AboutButton_Click(object sender, EventArgs e)
        {
            using (AboutForm about = new AboutForm())
                about.ShowDialog(this);
        }

        private void InitializeComponent()
        {
            statusLabel = new Label();
            statusControl = new StatusControl();
            licenseCodeTextBox = new TextBox();
            activateButton = new Button();
            certificatesLabel = new Label();
            certificatesListBox = new ListBox();
            filesLabel = new Label();
            filesListBox = new ListBox();
            addFilesButton = new Button();
            clearFilesButton = new Button();
            signButton = new Button();
            verifyButton = new Button();
            reportButton = new Button();
            outputTextBox = new TextBox();
            serversLabel = new Label();
            serversListBox = new ListBox();
            serverTextBox = new TextBox();
            addServerButton = new Button();
            removeServerButton = new Button();
            testServerButton = new Button();
            checkUpdateButton = new Button();
            autoUpdateCheckBox = new CheckBox();
            aboutButton = new Button();
            SuspendLayout();

            // 
            // statusLabel
            // 
            statusLabel.Location = new System.Drawing.Point(12, 12);
            statusLabel.Name = "statusLabel";
            statusLabel.Size = new System.Drawing.Size(560, 20);
            statusLabel.TabIndex = 0;
            // 
            // statusControl
            // 
            statusControl.Location = new System.Drawing.Point(580, 12);
            statusControl.Name = "statusControl";
            statusControl.Size = new System.Drawing.Size(188, 20);
            statusControl.TabIndex = 1;
            // 
            // licenseCodeTextBox
            // 
            licenseCodeTextBox.Location = new System.Drawing.Point(12, 40);
            licenseCodeTextBox.Name = "licenseCodeTextBox";
            licenseCodeTextBox.Size = new System.Drawing.Size(440, 20);
            licenseCodeTextBox.TabIndex = 2;
            // 
            // activateButton
            // 
            activateButton.Location = new System.Drawing.Point(460, 38);
            activateButton.Name = "activateButton";
            activateButton.Size = new System.Drawing.Size(110, 24);
            activateButton.TabIndex = 3;
            activateButton.Text = "Activate";
            activateButton.Click += ActivateButton_Click;
            // 
            // certificatesLabel
            // 
            certificatesLabel.Location = new System.Drawing.Point(12, 76);
            certificatesLabel.Name = "certificatesLabel";
            certificatesLabel.Size = new System.Drawing.Size(300, 16);
            certificatesLabel.TabIndex = 4;
            certificatesLabel.Text = "Code signing certificate:";
            // 
            // certificatesListBox
            // 
            certificatesListBox.Location = new System.Drawing.Point(12, 94);
            certificatesListBox.Name = "certificatesListBox";
            certificatesListBox.Size = new System.Drawing.Size(756, 82);
            certificatesListBox.TabIndex = 5;
            // 
            // filesLabel
            // 
            filesLabel.Location = new System.Drawing.Point(12, 186);
            filesLabel.Name = "filesLabel";
            filesLabel.Size = new System.Drawing.Size(300, 16);
            filesLabel.TabIndex = 6;
            filesLabel.Text = "Files:";
            // 
            // filesListBox
            // 
            filesListBox.Location = new System.Drawing.Point(12, 204);
            filesListBox.Name = "filesListBox";
            filesListBox.Size = new System.Drawing.Size(640, 95);
            filesListBox.TabIndex = 7;
            // 
            // addFilesButton
            // 
            addFilesButton.Location = new System.Drawing.Point(660, 204);
            addFilesButton.Name = "addFilesButton";
            addFilesButton.Size = new System.Drawing.Size(108, 26);
            addFilesButton.TabIndex = 8;
            addFilesButton.Text = "Add files...";
            addFilesButton.Click += AddFilesButton_Click;
            // 
            // clearFilesButton
            // 
            clearFilesButton.Location = new System.Drawing.Point(660, 236);
            clearFilesButton.Name = "clearFilesButton";
            clearFilesButton.Size = new System.Drawing.Size(108, 26);
            clearFilesButton.TabIndex = 9;
            clearFilesButton.Text = "Clear";
            clearFilesButton.Click += ClearFilesButton_Click;
            // 
            // signButton
            // 
            signButton.Location = new System.Drawing.Point(12, 310);
            signButton.Name = "signButton";
            signButton.Size = new System.Drawing.Size(100, 28);
            signButton.TabIndex = 10;
            signButton.Text = "&Sign";
            signButton.Click += SignButton_Click;
            // 
            // verifyButton
            // 
            verifyButton.Location = new System.Drawing.Point(118, 310);
            verifyButton.Name = "verifyButton";
            verifyButton.Size = new System.Drawing.Size(100, 28);
            verifyButton.TabIndex = 11;
            verifyButton.Text = "&Verify";
            verifyButton.Click += VerifyButton_Click;
            // 
            // reportButton
            // 
            reportButton.Location = new System.Drawing.Point(224, 310);
            reportButton.Name = "reportButton";
            reportButton.Size = new System.Drawing.Size(100, 28);
            reportButton.TabIndex = 12;
            reportButton.Text = "&Report";
            reportButton.Click += ReportButton_Click;
            // 
            // outputTextBox
            // 
            outputTextBox.Location = new System.Drawing.Point(12, 346);
            outputTextBox.Multiline = true;
            outputTextBox.Name = "outputTextBox";
            outputTextBox.ReadOnly = true;
            outputTextBox.ScrollBars = ScrollBars.Vertical;
            outputTextBox.Size = new System.Drawing.Size(756, 110);
            outputTextBox.TabIndex = 13;
            // 
            // serversLabel
            // 
            serversLabel.Location = new System.Drawing.Point(12, 466);
            serversLabel.Name = "serversLabel";
            serversLabel.Size = new System.Drawing.Size(300, 16);
            serversLabel.TabIndex = 14;
            serversLabel.Text = "Timestamp servers:";
            // 
            // serversListBox
            // 
            serversListBox.Location = new System.Drawing.Point(12, 484);
            serversListBox.Name = "serversListBox";
            serversListBox.Size = new System.Drawing.Size(440, 82);
            serversListBox.TabIndex = 15;
            // 
            // serverTextBox
            // 
            serverTextBox.Location = new System.Drawing.Point(460, 484);
            serverTextBox.Name = "serverTextBox";
            serverTextBox.Size = new System.Drawing.Size(308, 20);
            serverTextBox.TabIndex = 16;
            // 
            // addServerButton
            // 
            addServerButton.Location = new System.Drawing.Point(460, 512);
            addServerButton.Name = "addServerButton";
            addServerButton.Size = new System.Drawing.Size(100, 26);
            addServerButton.TabIndex = 17;
            addServerButton.Text = "Add";
            addServerButton.Click += AddServerButton_Click;
            // 
            // removeServerButton
            // 
            removeServerButton.Location = new System.Drawing.Point(564, 512);
            removeServerButton.Name = "removeServerButton";
            removeServerButton.Size = new System.Drawing.Size(100, 26);
            removeServerButton.TabIndex = 18;
            removeServerButton.Text = "Remove";
            removeServerButton.Click += RemoveServerButton_Click;
            // 
            // testServerButton
            // 
            testServerButton.Location = new System.Drawing.Point(668, 512);
            testServerButton.Name = "testServerButton";
            testServerButton.Size = new System.Drawing.Size(100, 26);
            testServerButton.TabIndex = 19;
            testServerButton.Text = "Test";
            testServerButton.Click += TestServerButton_Click;
            // 
            // checkUpdateButton
            // 
            checkUpdateButton.Location = new System.Drawing.Point(12, 576);
            checkUpdateButton.Name = "checkUpdateButton";
            checkUpdateButton.Size = new System.Drawing.Size(150, 28);
            checkUpdateButton.TabIndex = 20;
            checkUpdateButton.Text = "Check for updates";
            checkUpdateButton.Click += CheckUpdateButton_Click;
            // 
            // autoUpdateCheckBox
            // 
            autoUpdateCheckBox.Location = new System.Drawing.Point(172, 580);
            autoUpdateCheckBox.Name = "autoUpdateCheckBox";
            autoUpdateCheckBox.Size = new System.Drawing.Size(220, 20);
            autoUpdateCheckBox.TabIndex = 21;
            autoUpdateCheckBox.Text = "Check for updates automatically";
            autoUpdateCheckBox.CheckedChanged += AutoUpdateCheckBox_CheckedChanged;
            // 
            // aboutButton
            // 
            aboutButton.Location = new System.Drawing.Point(668, 576);
            aboutButton.Name = "aboutButton";
            aboutButton.Size = new System.Drawing.Size(100, 28);
            aboutButton.TabIndex = 22;
            aboutButton.Text = "&About...";
            aboutButton.Click += AboutButton_Click;
            // 
            // MainForm
            // 
            ClientSize = new System.Drawing.Size(780, 616);
            Controls.Add(aboutButton);
            Controls.Add(autoUpdateCheckBox);
            Controls.Add(checkUpdateButton);
            Controls.Add(testServerButton);
            Controls.Add(removeServerButton);
            Controls.Add(addServerButton);
            Controls.Add(serverTextBox);
            Controls.Add(serversListBox);
            Controls.Add(serversLabel);
            Controls.Add(outputTextBox);
            Controls.Add(reportButton);
            Controls.Add(verifyButton);
            Controls.Add(signButton);
            Controls.Add(clearFilesButton);
            Controls.Add(addFilesButton);
            Controls.Add(filesListBox);
            Controls.Add(filesLabel);
            Controls.Add(certificatesListBox);
            Controls.Add(certificatesLabel);
            Controls.Add(activateButton);
            Controls.Add(licenseCodeTextBox);
            Controls.Add(statusControl);
            Controls.Add(statusLabel);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Load += MainForm_Load;
            Shown += MainForm_Shown;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
