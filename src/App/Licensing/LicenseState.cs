/*
 * Holds process-wide license results in static fields and defines a license exception type.
 * StringTable loads a byte blob from an embedded resource once in its static constructor, then
 * reads length-prefixed UTF-16 strings from it by byte offset.
 */
namespace App.Licensing
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;

    internal static class LicenseState
    {
        public static bool IsTrialMode;
        public static int TrialDuration;
        public static int TrialFileLimit;
        public static string SavedLicenseText = "";
    }
    internal class LicenseException : Exception { public LicenseException(string message) : base(message) { } }
    internal class StringTable
    {
        internal static readonly byte[] StringBlob;
        static StringTable() { if (StringBlob == null) { string resourceName = "TkdXU0Ek"; byte[] nameBytes = System.Convert.FromBase64String(resourceName); resourceName = System.Text.Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length); Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName); StringBlob = PayloadDecoder.DecodeWithFallback(97L, stream); } }
        /// <summary>
        /// Top bit clear means a one-byte length; bits 10 mean two bytes carrying 14 bits; bits 11
        /// mean four bytes carrying 30 bits. For example, bytes 0x81 0x02 give 258 bytes, which is
        /// 129 characters. The length counts bytes, and a zero length returns empty. Results are
        /// interned.
        /// </summary>
        internal static string GetString(int offset) { int length = 0; if ((StringBlob[offset] & 128) == 0) { length = StringBlob[offset]; offset++; } else if ((StringBlob[offset] & 64) == 0) { length = (StringBlob[offset] & ~128) << 8; length |= StringBlob[offset + 1]; offset += 2; } else { length = (StringBlob[offset] & ~192) << 24; length |= StringBlob[offset + 1] << 16; length |= StringBlob[offset + 2] << 8; length |= StringBlob[offset + 3]; offset += 4; } if (length < 1) return string.Empty; string text = Encoding.Unicode.GetString(StringBlob, offset, length); return string.Intern(text); }
    }
}
