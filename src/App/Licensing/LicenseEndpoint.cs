/*
 * Builds the address used for license activation from a machine code. The one-argument overload
 * takes the catalog and product values from the string table and the trial setting from
 * IncludeTrialFlag. GetLicenseUrl returns a fixed address when no machine code is given, and
 * otherwise defers to that overload.
 */
namespace App.Licensing
{
    using System;

    internal static class LicenseEndpoint
    {
        public static readonly bool IncludeTrialFlag;
        public const string ProductId = "YOUR_PRODUCT_ID";
        public const string MachineCodeKey = "MachineCode";
        public static string BuildLicenseUrl(string machineCode)
        {
            return BuildLicenseUrl(StringTable.GetString(12716), StringTable.GetString(12733), machineCode, IncludeTrialFlag);
        }
        public static string BuildLicenseUrl(string catalogId, string productCode, string machineCode, bool includeTrial)
        {
            // Each of the three inputs must be non-blank, or an ArgumentException is thrown whose
            // message and parameter name come from the string table.
            if (string.IsNullOrWhiteSpace(catalogId))
            {
                throw new ArgumentException(StringTable.GetString(12756), StringTable.GetString(12803));
            }

            if (string.IsNullOrWhiteSpace(productCode))
            {
                throw new ArgumentException(StringTable.GetString(12822), StringTable.GetString(12881));
            }

            if (string.IsNullOrWhiteSpace(machineCode))
            {
                throw new ArgumentException(StringTable.GetString(12912), StringTable.GetString(12963));
            }

            // Only the machine code is percent-escaped; the catalog ID and product code are
            // trimmed but inserted as they are, and the catalog ID appears twice.
            string escapedCode = System.Uri.EscapeDataString(machineCode.Trim());
            string text = StringTable.GetString(12986) + catalogId.Trim() + StringTable.GetString(13095) + productCode.Trim() + StringTable.GetString(13120) + catalogId.Trim() + StringTable.GetString(13123) + escapedCode;
            if (includeTrial)
            {
                text += StringTable.GetString(13128);
            }

            return text;
        }
        public static string GetLicenseUrl(string machineCode)
        {
            // A null or blank code yields the fixed base text, plus the trial suffix when the flag
            // is set, instead of throwing.
            if (string.IsNullOrWhiteSpace(machineCode))
            {
                string text = StringTable.GetString(13147);
                if (IncludeTrialFlag)
                {
                    text += StringTable.GetString(13128);
                }

                return text;
            }
            return BuildLicenseUrl(machineCode);
        }
    }
}
