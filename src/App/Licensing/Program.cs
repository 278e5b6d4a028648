/*
 * Starts the signing application. It checks for the sign tool, loads and activates the license,
 * then runs a batch job when arguments are given, or the main window otherwise. Exit code 1 means
 * the tool is missing and 2 means licensing failed; any other value is the batch result or 0. Once
 * created, the ControlState is released before each return. The machine code it supplies is kept
 * in LicenseState and written to a file under the tool's active root.
 */
namespace App.Licensing
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using Application = System.Windows.Forms.Application;

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            SignToolStatus toolStatus = SignToolLocator.Resolve();
            // A missing tool gives a warning box and a tool found only through AppData gives an
            // information box; only the missing case stops the program.
            if (!toolStatus.Found || toolStatus.UsedAppData)
            {
                MessageBox.Show(toolStatus.Detail, StringTable.GetString(827), MessageBoxButtons.OK, toolStatus.Found ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }

            if (!toolStatus.Found) return 1;

            ControlState local = new ControlState(StringTable.GetString(953));
            Midarix.Authenticode.Services.LicenseGate licenseGate;
            try
            {
                // A null machine code becomes empty; if writing it to disk throws, the catch below
                // shows an error box and returns 2.
                LicenseState.SavedLicenseText = local.ReadMachineCode() ?? "";
                SaveLicenseText(LicenseState.SavedLicenseText);

                local.Edition = Edition.Default;
                if (!local.TryLoad())
                {
                    // When loading fails and no product is set, a default product is assigned and
                    // saved; the result of Save is not checked.
                    if (string.IsNullOrWhiteSpace(local.Product)) { local.Product = StringTable.GetString(11006); bool saved = local.Save(); }
                }

                string licenseUrl = LicenseEndpoint.GetLicenseUrl(LicenseState.SavedLicenseText);
                // Activation runs for any state that is not active or is a trial. On failure, a
                // box that closes after 6000 ms shows the machine code (or a placeholder), and the
                // program exits with 2.
                if ((local.Activation != ActivationStatus.Active || local.IsTrial()) && !local.Activate(StringTable.GetString(827), licenseUrl))
                {
                    Midarix.Authenticode.AutoClosingMessageBox.Show(StringTable.GetString(12184) + Environment.NewLine + Environment.NewLine + StringTable.GetString(12305) + Environment.NewLine + (string.IsNullOrEmpty(LicenseState.SavedLicenseText) ? StringTable.GetString(2346) : LicenseState.SavedLicenseText) + Environment.NewLine + Environment.NewLine + StringTable.GetString(12332) + Environment.NewLine + StringTable.GetString(12462) + Environment.NewLine + StringTable.GetString(12547) + Environment.NewLine + Environment.NewLine + StringTable.GetString(12600), StringTable.GetString(827), 6000);
                    local.Release();
                    return 2;
                }

                if (local.IsTrial())
                {
                    LicenseState.IsTrialMode = true;
                    // TrialDays of zero or less falls back to 30; for example, -1 gives 30.
                    LicenseState.TrialDuration = ((local.TrialDays <= 0) ? 30 : local.TrialDays);
                    LicenseState.TrialFileLimit = local.TrialFileLimit;
                }
                else
                {
                    LicenseState.IsTrialMode = false;
                    LicenseState.TrialDuration = 0;
                    LicenseState.TrialFileLimit = 0;
                }
            }
            catch (Exception ex)
            {
                DialogResult result = MessageBox.Show((ex.InnerException == null) ? ex.Message : (ex.Message + Environment.NewLine + ex.InnerException.Message), StringTable.GetString(827), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                local.Release();
                return 2;
            }

            // The gate allows launch in both modes with no per-run file limit; the trial file
            // limit stored in LicenseState is not passed to it.
            licenseGate = new Midarix.Authenticode.Services.LicenseGate { IsLicensed = !LicenseState.IsTrialMode, IsTrial = LicenseState.IsTrialMode, AllowLaunch = true, TrialFilesPerRun = int.MaxValue, StatusText = "" };
            // Any argument runs batch mode and returns its exit code without opening the window.
            if (args != null && args.Length >= 1)
            {
                int exitCode = BatchRunner.Run(args);
                local.Release();
                return exitCode;
            }

            Application.Run(new Midarix.Authenticode.MainForm(licenseGate));
            local.Release();
            return 0;
        }
        private static void SaveLicenseText(string text)
        {
            // The file is overwritten on every start, and null text is written as an empty file.
            string path = Path.Combine(SignToolLocator.ActiveRoot, StringTable.GetString(12685));
            string contents = text ?? "";
            File.WriteAllText(path, contents);
        }
    }
}
