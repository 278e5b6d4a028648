/*
 * Drives the licence, about and main windows directly and reads their private controls by
 * reflection to check the messages they show. The about test clears the licence registry key and
 * the static LicenseState first, so no licence left by an earlier test shows up.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using App.Licensing;
using Microsoft.Win32;
using Midarix.Authenticode.Services;
using Xunit;

namespace Midarix.Authenticode.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Reads a private instance field by name. If a form's field is renamed, GetField returns
        /// null and the test fails with a null reference.
        /// </summary>
        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void LicenceDialogVerifyReportsEmptyAndRefusedTokens()
        {
            using (LicenseEntryForm form = new LicenseEntryForm(new ControlState(), ""))
            {
                // The form is shown so its controls can be selected; PerformClick raises Click
                // only on a control that can be selected.
                form.Show();
                TextBox token = Field<TextBox>(form, "_txtToken");
                Button verify = Field<Button>(form, "_btnVerify");

                // Whitespace-only input counts as empty and is reported before any verification is
                // attempted.
                token.Text = "  ";
                verify.PerformClick();
                Assert.Equal("Please paste your License Token first.", Field<Label>(form, "_lblStatus").Text);

                token.Text = "<License/>";
                verify.PerformClick();
                Assert.Equal("License verification failed. Error #" + LicenseStatus.Malformed, Field<Label>(form, "_lblStatus").Text);
            }
        }

        [Fact]
        public void AboutShowsNoCertificateOwnerAndNoDefaultKeyWithoutALicence()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ControlStateTests.LicenceKey, false);
            LicenseState.IsTrialMode = false;
            LicenseState.SavedLicenseText = "";

            using (AboutForm about = new AboutForm())
            {
                Assert.Equal("Certificate" + Environment.NewLine + "User: (none)" + Environment.NewLine + "Corp: (none)", Field<Label>(about, "certificateLabel").Text);
                Assert.Equal("No default signing key set.", Field<TextBox>(about, "defaultKeyTextBox").Text);
            }
            Registry.CurrentUser.DeleteSubKeyTree(ControlStateTests.LicenceKey, false);
        }

        [Fact]
        public void AutoClosingMessageBoxClosesByItself()
        {
            Stopwatch watch = Stopwatch.StartNew();

            AutoClosingMessageBox.Show("text", "caption", 300);

            // The 250 ms lower bound shows the box stayed up close to its 300 ms timeout, and the
            // upper bound only keeps a hung box from passing.
            Assert.InRange(watch.ElapsedMilliseconds, 250, 10000);
        }

        [Fact]
        public void MainWindowRefusesATrialRunOverTheFileLimit()
        {
            using (MainForm form = new MainForm(new LicenseGate { IsTrial = true, TrialFilesPerRun = 1 }))
            {
                Field<ListBox>(form, "filesListBox").Items.AddRange(new object[] { "a.exe", "b.exe" });

                // The click handler is private, so it is invoked by reflection with a null sender.
                // Two files against a limit of 1 must be refused, with the limit named in the
                // message.
                typeof(MainForm).GetMethod("SignButton_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });

                Assert.Equal("The trial signs at most 1 files at once.", Field<TextBox>(form, "outputTextBox").Text);
            }
        }
    }
}
