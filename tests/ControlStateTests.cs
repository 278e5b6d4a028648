/*
 * Exercises licence token verification, saving and trial activation against one registry key under
 * the current user. That key is wiped before and after each test, and parallel test runs are
 * turned off for the assembly because every test here shares it. Tokens are written by hand and
 * carry random signature bytes checked against a key whose private half does not exist, so every
 * token is refused. The tests check which refusal reason is reported and that a refused token
 * leaves the state in trial.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App.Licensing;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Midarix.Authenticode.Tests
{
    public class ControlStateTests : IDisposable
    {
        internal const string LicenceKey = @"Software\Midarix\Authenticode\License";

        public ControlStateTests()
        {
            // Passing false means a missing key is not an error, so the first run starts cleanly.
            Registry.CurrentUser.DeleteSubKeyTree(LicenceKey, false);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(LicenceKey, false);
        }

        /// <summary>
        /// A public key with a random modulus: no private key belongs to it, so no token made
        /// here can verify.
        /// </summary>
        private static string KeyWithoutPrivatePart()
        {
            byte[] modulus = new byte[256];
            // A fixed seed yields the same key on every call, so a state saved by one instance is
            // loaded by another with an equal key.
            new Random(7).NextBytes(modulus);
            // Setting the top bit keeps the modulus a full 2048 bits, and setting the low bit
            // makes it odd, as an RSA modulus is.
            modulus[0] |= 0x80;
            modulus[255] |= 1;
            return "<RSAKeyValue><Modulus>" + Convert.ToBase64String(modulus) + "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        }

        private static void StoreTrialStart(int daysAgo)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LicenceKey))
                key.SetValue("TrialStart", DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void MalformedTokensAreRefused()
        {
            ControlState state = new ControlState(KeyWithoutPrivatePart());

            state.LicenseToken = "not a licence";
            Assert.Equal(LicenseStatus.Malformed, state.VerifyError);
            // A well-formed element that lacks the fields a licence needs is still reported as
            // Malformed, not as a signature failure.
            state.LicenseToken = "<License Edition=\"Default\"/>";
            Assert.Equal(LicenseStatus.Malformed, state.VerifyError);
        }

        /// <summary>
        /// Every row carries a random signature, so InvalidSignature is expected only when edition,
        /// machine and expiry all pass. Each other row breaks just one of those checks and expects
        /// that reason instead of the signature failure.
        /// </summary>
        [Theory]
        [InlineData("Default", true, 1, LicenseStatus.InvalidSignature)]
        [InlineData("Other", true, 1, LicenseStatus.WrongEdition)]
        [InlineData("Default", false, 1, LicenseStatus.WrongMachine)]
        [InlineData("Default", true, -1, LicenseStatus.Expired)]
        public void TokenIsRefusedForTheFirstCheckThatFails(string edition, bool thisMachine, int expiresInDays, LicenseStatus reason)
        {
            ControlState state = new ControlState(KeyWithoutPrivatePart()) { Edition = Edition.Default };
            byte[] signature = new byte[256];
            new Random(3).NextBytes(signature);

            // Expires is written as DateTime ticks. TrialDays of 900 must not carry over: a
            // refused token leaves the state inactive and in trial with zero trial days.
            state.LicenseToken = "<License Product=\"P\" Edition=\"" + edition + "\" MachineCode=\"" + (thisMachine ? state.ReadMachineCode() : "00-00-00-00-00-00-00-00") + "\" Expires=\"" + DateTime.Now.AddDays(expiresInDays).Ticks + "\" TrialDays=\"900\" Signature=\"" + Convert.ToBase64String(signature) + "\"/>";

            Assert.Equal(reason, state.VerifyError);
            Assert.Equal(ActivationStatus.Inactive, state.Activation);
            Assert.True(state.IsTrial());
            Assert.Equal(0, state.TrialDays);
        }

        [Fact]
        public void SavedTokenIsLoadedBackAndVerifiedAgain()
        {
            ControlState state = new ControlState(KeyWithoutPrivatePart()) { Product = "P" };
            state.LicenseToken = "<License User=\"u\" Edition=\"Default\" MachineCode=\"other\" Signature=\"AAAA\"/>";
            // Save stores the token even though it does not verify. Loading runs the checks again
            // and reports WrongMachine, while Product and the token's attributes are still read
            // back.
            Assert.True(state.Save());

            ControlState loaded = new ControlState(KeyWithoutPrivatePart());
            Assert.False(loaded.TryLoad());
            Assert.Equal(LicenseStatus.WrongMachine, loaded.VerifyError);
            Assert.Equal("P", loaded.Product);
            Assert.Equal("u", loaded.GetValue("User", ""));
            Assert.False(loaded.IsAssigned());
        }

        [Fact]
        public void FirstActivationStartsTheTrialToday()
        {
            // With no TrialStart stored, the first activation records today in invariant
            // yyyy-MM-dd form and succeeds.
            Assert.True(new ControlState().Activate("Caption", ""));

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LicenceKey))
                Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), key.GetValue("TrialStart"));
        }

        [Fact]
        public void TrialActivatesOnItsLastDay()
        {
            // A start 29 days ago still activates while 30 days ago in the next test does not,
            // which pins the trial limit between those two values.
            StoreTrialStart(29);

            Assert.True(new ControlState().Activate("Caption", ""));
        }

        [Fact]
        public void AfterTheTrialActivationAsksForALicence()
        {
            StoreTrialStart(30);
            string shownCaption = null;
            // Activate blocks while the licence dialog is open. A Windows Forms timer ticks inside
            // that dialog's message loop, records its caption and closes it, after which Activate
            // returns false.
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    Form dialog = Application.OpenForms.OfType<LicenseEntryForm>().FirstOrDefault();
                    // Ticks that fire before the dialog opens find nothing and wait for the next
                    // tick.
                    if (dialog == null) return;
                    shownCaption = dialog.Text;
                    dialog.Close();
                };
                timer.Start();

                Assert.False(new ControlState().Activate("Caption", ""));
            }
            Assert.Equal("Caption", shownCaption);
        }
    }
}
