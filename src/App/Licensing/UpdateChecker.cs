/*
 * Checks a remote text file for a newer build and keeps small per-user settings under one
 * current-user registry key. CheckForUpdate fetches the file, parses its lines into a PatchInfo,
 * stamps today's date into the registry and compares versions after normalising both to four
 * parts. Failures are caught and returned as an UpdateResult with a message instead of being
 * thrown. The date that a successful check writes is the same value IsEvaluationExpired reads.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace App.Licensing
{
    internal static class UpdateChecker
    {
        public const string PatchUrl = "https://updates.example/patches/update3.txt";

        public static bool AutoUpdateEnabled
        {
            get
            {
                // CreateSubKey opens the key or creates it, so a fresh profile reads fine. Any
                // stored value other than the exact disabling string (ordinal, case-sensitive)
                // counts as enabled, and so does a missing value.
                using (var registryKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString(6890)))
                {
                    return !string.Equals(registryKey.GetValue(StringTable.GetString(20904)) as string, StringTable.GetString(20925), StringComparison.Ordinal);
                }
            }
            set
            {
                using (var registryKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString(6890)))
                {
                    // Stores one of two string-table texts rather than a number; the getter only
                    // tests for the disabling one.
                    registryKey.SetValue(StringTable.GetString(20904), value ? StringTable.GetString(20928) : StringTable.GetString(20925));
                }
            }
        }

        public static bool IsEvaluationExpired()
        {
            using (var registryKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString(6890)))
            {
                // A missing or unparsable date counts as expired. Otherwise expiry starts 30 days
                // after the stored day: a date of the 1st is expired from the 31st onward.
                return !DateTime.TryParse(registryKey.GetValue(StringTable.GetString(20931)) as string, out var dateTime) || DateTime.Today >= dateTime.Date.AddDays(30.0);
            }
        }

        public static UpdateResult CheckForUpdate()
        {
            var currentVersion = NormalizeVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            try
            {
                // OR-ing adds TLS 1.2 without dropping protocols already enabled; if the platform
                // rejects the value, the error is ignored and the check still runs.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }
            try
            {
                var patchInfo = FetchPatchInfo();
                // Reached only after the fetch and parse succeed, so the stored date marks the
                // last good check.
                SaveLastCheckDate();
                return new UpdateResult()
                {
                    Succeeded = true,
                    IsNewer = patchInfo.LatestVersion > currentVersion,
                    CurrentVersion = FormatVersion(currentVersion),
                    LatestVersion = FormatVersion(patchInfo.LatestVersion),
                    DownloadUrl = patchInfo.DownloadUrl,
                    Changelog = patchInfo.Changelog
                };
            }
            catch (WebException ex)
            {
                // WebException is caught first so that connectivity problems can be flagged;
                // CurrentVersion is still filled in every failure result.
                return new UpdateResult()
                {
                    Succeeded = false,
                    IsConnectionError = IsConnectionFailure(ex),
                    ErrorMessage = FormatWebError(ex),
                    CurrentVersion = FormatVersion(currentVersion)
                };
            }
            catch (Exception ex)
            {
                // Any other failure, such as an error writing the registry, reports only its
                // message.
                return new UpdateResult()
                {
                    Succeeded = false,
                    ErrorMessage = ex.Message,
                    CurrentVersion = FormatVersion(currentVersion)
                };
            }
        }

        private static PatchInfo FetchPatchInfo()
        {
            // The URL and HTTP method come from the string table; both timeouts are 8 seconds, one
            // for getting the response and one for stream reads.
            var webRequest = (HttpWebRequest) WebRequest.Create(StringTable.GetString(20962));
            webRequest.Method = StringTable.GetString(19696);
            webRequest.Timeout = 8000;
            webRequest.ReadWriteTimeout = 8000;
            // HttpWebRequest throws WebException for non-success status codes, so HTTP errors
            // reach the WebException handler in CheckForUpdate.
            var httpWebResponse = (HttpWebResponse) webRequest.GetResponse();
            try
            {
                using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                    return ParsePatchInfo(streamReader.ReadToEnd());
            }
            finally
            {
                // Runs even when reading or parsing throws, so the response is always released.
                httpWebResponse?.Dispose();
            }
        }

        private static bool IsConnectionFailure(WebException error)
        {
            // A timeout counts as a connection failure only when the OS reports no network; the
            // availability query runs only after the three status tests fail.
            return error.Status == WebExceptionStatus.ConnectFailure || error.Status == WebExceptionStatus.NameResolutionFailure || error.Status == WebExceptionStatus.ProxyNameResolutionFailure || !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() && error.Status == WebExceptionStatus.Timeout;
        }

        private static string FormatWebError(WebException error)
        {
            if (IsConnectionFailure(error))
                return StringTable.GetString(21069);
            string detail;
            // HTTP error responses get their numeric code and status description, for example 404
            // and the server's description joined by string-table pieces; other failures use the
            // exception message.
            if (error.Status != WebExceptionStatus.ProtocolError || !(error.Response is HttpWebResponse response))
            {
                detail = error.Message;
            }
            else
            {
                detail = StringTable.GetString(21134) + ((int)response.StatusCode).ToString() + StringTable.GetString(13391) + response.StatusDescription + StringTable.GetString(4761);
            }
            // A fixed heading line, then the detail on the next line.
            return StringTable.GetString(4585) + Environment.NewLine + detail;
        }

        private static void SaveLastCheckDate()
        {
            // Saved as text in a string-table date format, under the value that
            // IsEvaluationExpired parses.
            using (var registryKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString(6890)))
                registryKey.SetValue(StringTable.GetString(20931), DateTime.Today.ToString(StringTable.GetString(7098)));
        }

        private static PatchInfo ParsePatchInfo(string text)
        {
            var patchInfo = new PatchInfo()
            {
                LatestVersion = new Version(0, 0, 0, 0)
            };
            // Null text is treated as empty; splitting on both CR and LF and dropping empty
            // entries makes CRLF and LF files parse alike.
            foreach (var line in (text ?? "").Split(new[]
            {
                '\r',
                '\n'
            }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = line.Trim();
                var separator = entry.IndexOf('=');
                // Requires a non-empty key; a line starting with '=' goes to the bare-version
                // branch and parses to 0.0.0.0.
                if (separator > 0)
                {
                    var key = entry.Substring(0, separator).Trim();
                    var value = entry.Substring(separator + 1).Trim();
                    // Keys match without regard to case, unknown keys are ignored, and a repeated
                    // key keeps its last value.
                    if (key.Equals(StringTable.GetString(21189), StringComparison.OrdinalIgnoreCase))
                    {
                        patchInfo.LatestVersion = ParseVersion(value);
                    }
                    else if (key.Equals(StringTable.GetString(21204), StringComparison.OrdinalIgnoreCase))
                    {
                        patchInfo.DownloadUrl = value;
                    }
                    else if (key.Equals(StringTable.GetString(21211), StringComparison.OrdinalIgnoreCase))
                    {
                        patchInfo.Changelog = value;
                    }
                }
                else if (patchInfo.LatestVersion == new Version(0, 0, 0, 0))
                {
                    patchInfo.LatestVersion = ParseVersion(entry);
                }
            }
            return patchInfo;
        }

        private static Version NormalizeVersion(Version input)
        {
            var version = input ?? new Version(1, 0, 0, 0);
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        private static string FormatVersion(Version input)
        {
            var version = NormalizeVersion(input);
            // Always four parts joined by one string-table separator; 1.2 formats from the parts
            // 1, 2, 0 and 0.
            return version.Major.ToString() + StringTable.GetString(4761) + version.Minor.ToString() + StringTable.GetString(4761) + version.Build.ToString() + StringTable.GetString(4761) + version.Revision.ToString();
        }

        private static Version ParseVersion(string text)
        {
            return !Version.TryParse(text, out var result) ? new Version(0, 0, 0, 0) : NormalizeVersion(result);
        }

        /// <summary>
        /// Mutable holder filled by ParsePatchInfo; DownloadUrl and Changelog stay null when their
        /// keys are absent.
        /// </summary>
        private class PatchInfo
        {
            public Version LatestVersion;
            public string DownloadUrl;
            public string Changelog;
        }
    }
}
