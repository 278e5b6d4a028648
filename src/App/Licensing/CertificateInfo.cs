/*
 * Holds the display data for one certificate and formats it as a single line of text; the key
 * column shows a fixed string-table text when a private key is present, and the stored KeyNote
 * otherwise.
 */
namespace App.Licensing
{
    using System;

    internal sealed class CertificateInfo
    {
        private string thumbprint;
        private string subject;
        private string storeName;
        private DateTime notAfter;
        private bool hasPrivateKey;
        private string keyNote;
        public string Thumbprint { get { return thumbprint; } set { thumbprint = value; } }
        public string Subject { get { return subject; } set { subject = value; } }
        public string StoreName { get { return storeName; } set { storeName = value; } }
        public DateTime NotAfter { get { return notAfter; } set { notAfter = value; } }
        public bool HasPrivateKey { get { return hasPrivateKey; } set { hasPrivateKey = value; } }
        public string KeyNote { get { return keyNote; } set { keyNote = value; } }
        public override string ToString()
        {
            string expiry = NotAfter.ToString(StringTable.GetString(7098));
            string keyText = HasPrivateKey ? StringTable.GetString(13272) : KeyNote;
            // Joins subject, store, thumbprint, expiry and key text; the same separator sits
            // between every pair except the one before the expiry, which uses a separate
            // string-table entry.
            return Subject + StringTable.GetString(13299) + StoreName + StringTable.GetString(13299) + Thumbprint + StringTable.GetString(13310) + expiry + StringTable.GetString(13299) + keyText;
        }
    }
}
