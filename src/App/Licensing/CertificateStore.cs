/*
 * Collects code-signing certificates from the personal store of the current user and then of the
 * local machine into one list sorted by subject. GetCertificates calls AddCertificates once per
 * location, and each call appends to the shared list. IsCodeSigning filters every certificate by
 * its enhanced key usage extensions. A store that cannot be opened or read adds nothing more and
 * is skipped silently, so the result may be empty.
 */
namespace App.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;

    internal static class CertificateStore
    {
        // Extended Key Usage "Code Signing".
        private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";
        // Code-signing certificates from the CurrentUser and LocalMachine store (My / Personal).
        public static IList<CertificateInfo> GetCertificates()
        {
            List<CertificateInfo> list = new List<CertificateInfo>();
            AddCertificates(list, StoreLocation.CurrentUser, StringTable.GetString(13337));
            AddCertificates(list, StoreLocation.LocalMachine, StringTable.GetString(13362));
            // The comparison is ordinal and ignores case; List.Sort is not stable, so entries with
            // equal subjects can come out in any order.
            list.Sort((left, right) => string.Compare(left.Subject, right.Subject, StringComparison.OrdinalIgnoreCase));
            return list;
        }
        private static void AddCertificates(List<CertificateInfo> target, StoreLocation location, string storeName)
        {
            X509Store x509Store = null;
            try
            {
                x509Store = new X509Store(StoreName.My, location);
                // OpenExistingOnly makes Open throw rather than create a missing store, and the
                // outer catch then skips this location.
                x509Store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Enumerator enumerator = x509Store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 current = enumerator.Current;
                    if (!IsCodeSigning(current)) continue;

                    // The thumbprint has one string-table substring removed and is upper-cased; a
                    // null thumbprint becomes empty.
                    CertificateInfo item = new CertificateInfo { Thumbprint = (current.Thumbprint ?? string.Empty).Replace(StringTable.GetString(13391), string.Empty).ToUpperInvariant(), Subject = current.GetNameInfo(X509NameType.SimpleName, false), StoreName = storeName, NotAfter = current.NotAfter };
                    // Reading HasPrivateKey may throw; the failure is then recorded in KeyNote
                    // with the exception message, and the certificate is still added.
                    try { item.HasPrivateKey = current.HasPrivateKey; item.KeyNote = item.HasPrivateKey ? StringTable.GetString(13272) : StringTable.GetString(13394); }
                    catch (Exception ex) { item.HasPrivateKey = false; item.KeyNote = StringTable.GetString(13423) + ex.Message; }
                    target.Add(item);
                }
            }
            catch (Exception) { }
            finally { if (x509Store != null) x509Store.Close(); }
        }
        private static bool IsCodeSigning(X509Certificate2 certificate)
        {
            // Returns true as soon as any enhanced key usage OID equals a string-table value,
            // ignoring case; certificates without that extension give false.
            X509ExtensionEnumerator enumerator = certificate.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509EnhancedKeyUsageExtension usageExtension = enumerator.Current as X509EnhancedKeyUsageExtension;
                if (usageExtension == null) continue;
                System.Security.Cryptography.OidEnumerator usageEnumerator = usageExtension.EnhancedKeyUsages.GetEnumerator();
                while (usageEnumerator.MoveNext()) { if (string.Equals(usageEnumerator.Current.Value, StringTable.GetString(13464), StringComparison.OrdinalIgnoreCase)) return true; }
            }
            return false;
        }
    }
}
