using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace App.Licensing
{
    public enum Edition
    {
        Default
    }

    public enum ActivationStatus
    {
        Inactive,
        Active
    }

    /// <summary>
    /// Why a licence token was refused. The checks run in this order and the first that fails is
    /// the reason.
    /// </summary>
    public enum LicenseStatus
    {
        Valid = 0,
        Missing,
        Malformed,
        WrongEdition,
        WrongMachine,
        Expired,
        InvalidSignature
    }

    /// <summary>
    /// The licence manager. A licence token is one License element whose attributes are signed,
    /// sorted by name, with the RSA key given to the constructor; the product and the token are
    /// kept per user in the registry.
    /// </summary>
    public class ControlState
    {
        private const string RegistryPath = @"Software\Midarix\Authenticode\License";
        private const string DateFormat = "yyyy-MM-dd";

        private readonly string publicKey;
        private string token = "";
        private ConfigNode licence;

        public ControlState() : this(null)
        {
        }

        /// <summary>
        /// publicKey is the RSA public key in XML form. Without a readable key no token verifies.
        /// </summary>
        public ControlState(string publicKey)
        {
            this.publicKey = publicKey;
            VerifyError = LicenseStatus.Missing;
        }

        public Edition Edition { get; set; }

        public string Product { get; set; }

        public LicenseStatus VerifyError { get; private set; }

        /// <summary>
        /// Setting a token reads and verifies it, and sets VerifyError.
        /// </summary>
        public string LicenseToken
        {
            get
            {
                return token;
            }
            set
            {
                token = value ?? "";
                licence = Parse(token);
                VerifyError = Verify();
            }
        }

        /// <summary>
        /// Active only while a verified licence that is not a trial licence is held.
        /// </summary>
        public ActivationStatus Activation
        {
            get
            {
                return VerifyError == LicenseStatus.Valid && !licence.GetAttribute("Trial", false) ? ActivationStatus.Active : ActivationStatus.Inactive;
            }
        }

        public int TrialDays
        {
            get
            {
                return VerifyError == LicenseStatus.Valid ? licence.GetAttribute("TrialDays", 0) : 0;
            }
        }

        public int TrialFileLimit
        {
            get
            {
                return VerifyError == LicenseStatus.Valid ? licence.GetAttribute("TrialFileLimit", 0) : 0;
            }
        }

        /// <summary>
        /// A licence without an Expires attribute never expires. Throws when none is loaded.
        /// </summary>
        public DateTime Expires
        {
            get
            {
                if (licence == null)
                {
                    throw new LicenseException("No licence is loaded.");
                }
                return licence.GetAttribute("Expires", DateTime.MaxValue);
            }
        }

        /// <summary>
        /// Hashes the machine name, processor count and OS bitness, so the code is the same on
        /// every run on this machine.
        /// </summary>
        public string ReadMachineCode()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.Is64BitOperatingSystem));
                return BitConverter.ToString(hash, 0, 8);
            }
        }

        /// <summary>
        /// Loads the stored product and token without verifying; true when the token could be read.
        /// </summary>
        public bool Open()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                Product = key.GetValue("Product") as string;
                token = key.GetValue("Token") as string ?? "";
            }
            licence = Parse(token);
            // What Open loads is not verified, so nothing it holds may count as a valid licence.
            VerifyError = LicenseStatus.Missing;
            return licence != null;
        }

        /// <summary>
        /// Loads and verifies the stored licence; true only when it is valid.
        /// </summary>
        public bool TryLoad()
        {
            Open();
            VerifyError = Verify();
            return VerifyError == LicenseStatus.Valid;
        }

        public bool IsCoreValid()
        {
            return TryLoad();
        }

        public bool Save()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue("Product", Product ?? "");
                    key.SetValue("Token", token);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string GetValue(string name, string defaultValue)
        {
            return licence == null ? defaultValue : licence.GetAttribute(name, defaultValue);
        }

        /// <summary>
        /// True when the loaded licence names this machine, verified or not.
        /// </summary>
        public bool IsAssigned()
        {
            return licence != null && licence.GetAttribute(LicenseEndpoint.MachineCodeKey, "") == ReadMachineCode();
        }

        /// <summary>
        /// True while no valid full licence is held.
        /// </summary>
        public bool IsTrial()
        {
            return Activation != ActivationStatus.Active;
        }

        public bool InTrial()
        {
            return IsTrial();
        }

        /// <summary>
        /// True at once while a licence is active or trial days remain. Otherwise the licence
        /// dialog is shown, and only its OK counts.
        /// </summary>
        public bool Activate(string caption, string url)
        {
            if (Activation == ActivationStatus.Active || TrialDaysLeft() > 0)
            {
                return true;
            }
            using (Midarix.Authenticode.LicenseEntryForm form = new Midarix.Authenticode.LicenseEntryForm(this, url))
            {
                form.Text = caption;
                return form.ShowDialog() == DialogResult.OK;
            }
        }

        public void Release()
        {
            token = "";
            licence = null;
            VerifyError = LicenseStatus.Missing;
        }

        /// <summary>
        /// The first call stores today as the trial's start. The trial lasts TrialDays, or 30 when
        /// that is 0 or less, so on its last day one day is left.
        /// </summary>
        private int TrialDaysLeft()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                DateTime start;
                if (!DateTime.TryParseExact(key.GetValue("TrialStart") as string, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
                {
                    start = DateTime.Today;
                    key.SetValue("TrialStart", start.ToString(DateFormat, CultureInfo.InvariantCulture));
                }
                return (TrialDays <= 0 ? 30 : TrialDays) - (DateTime.Today - start.Date).Days;
            }
        }

        private LicenseStatus Verify()
        {
            if (token.Trim().Length == 0)
            {
                return LicenseStatus.Missing;
            }
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(licence == null ? "" : licence.GetAttribute("Signature", ""));
            }
            catch (FormatException)
            {
                signature = new byte[0];
            }
            if (signature.Length == 0)
            {
                return LicenseStatus.Malformed;
            }
            if (licence.GetAttribute("Edition", "") != Edition.ToString())
            {
                return LicenseStatus.WrongEdition;
            }
            if (!IsAssigned())
            {
                return LicenseStatus.WrongMachine;
            }
            if (Expires < DateTime.Now)
            {
                return LicenseStatus.Expired;
            }
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKey);
                    if (rsa.VerifyData(SignedData(licence), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return LicenseStatus.Valid;
                    }
                }
            }
            catch (Exception)
            {
                // A missing or unreadable key verifies nothing.
            }
            return LicenseStatus.InvalidSignature;
        }

        /// <summary>
        /// Every attribute but the signature, as name=value lines sorted by name.
        /// </summary>
        private static byte[] SignedData(ConfigNode node)
        {
            ArrayList names = new ArrayList(node.Attributes.Keys);
            names.Sort(StringComparer.Ordinal);
            StringBuilder data = new StringBuilder();
            foreach (string name in names)
            {
                if (name != "Signature")
                {
                    data.Append(name).Append('=').Append(node.Attributes[name]).Append('\n');
                }
            }
            return Encoding.UTF8.GetBytes(data.ToString());
        }

        /// <summary>
        /// The token's License element, or null when it is not XML or holds no such element.
        /// </summary>
        private static ConfigNode Parse(string text)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(text)))
                {
                    ArrayList found = ConfigNode.ReadTree(reader).SelectByName("License");
                    return found.Count == 1 ? (ConfigNode)found[0] : null;
                }
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
