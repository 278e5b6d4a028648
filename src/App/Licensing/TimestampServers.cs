/*
 * Keeps the list of timestamp server URLs offered to the user and probes one for reachability. A
 * fixed default list is combined with custom entries stored in a single string value under a
 * current-user registry key. LoadCustomServers reads and splits that value, while AddServer and
 * RemoveServer read it, change the list and write the whole value back. TestServer sends a short
 * HTTP request and turns the outcome into a display string.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32;

namespace App.Licensing
{
    internal static class TimestampServers
    {
        /// <summary>
        /// Built once from the string table; RemoveServer edits only stored custom entries, so
        /// these defaults always stay in GetAllServers.
        /// </summary>
        private static readonly string[] DefaultServers = new string[]
        {
            StringTable.GetString(745),
            StringTable.GetString(20181),
            StringTable.GetString(20238),
            StringTable.GetString(20313),
            StringTable.GetString(20408),
            StringTable.GetString(20469),
            StringTable.GetString(20538),
            StringTable.GetString(20631),
            StringTable.GetString(20694),
            StringTable.GetString(20737),
            StringTable.GetString(20808),
            StringTable.GetString(20865)
        };

        public static IList<string> GetAllServers()
        {
            // Defaults come first in fixed order, then custom entries in stored order; Contains is
            // case-sensitive, so a custom URL differing from a default only in case appears twice.
            List<string> servers = new List<string>(DefaultServers);
            foreach (string server in LoadCustomServers())
            {
                if (!servers.Contains(server))
                {
                    servers.Add(server);
                }
            }
            return servers;
        }

        /// <summary>
        /// Matching is case-insensitive against the trimmed argument and drops every match; the
        /// value is rewritten even when nothing matched, and an empty list is stored as an empty
        /// string, which LoadCustomServers reads as no entries.
        /// </summary>
        public static void RemoveServer(string url)
        {
            url = (url ?? "").Trim();
            List<string> remaining = new List<string>();
            foreach (string server in LoadCustomServers())
            {
                if (!string.Equals(server, url, StringComparison.OrdinalIgnoreCase))
                {
                    remaining.Add(server);
                }
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringTable.GetString(6890)))
            {
                key.SetValue(StringTable.GetString(19505), string.Join(StringTable.GetString(6972), remaining.ToArray()));
            }
        }

        /// <summary>
        /// Empty input is ignored. Unlike RemoveServer, the duplicate check is case-sensitive, and
        /// a new entry is appended after the existing ones before the full list is written back.
        /// </summary>
        public static void AddServer(string url)
        {
            url = (url ?? "").Trim();
            if (url.Length == 0)
            {
                return;
            }
            List<string> servers = new List<string>(LoadCustomServers());
            if (!servers.Contains(url))
            {
                servers.Add(url);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringTable.GetString(6890)))
            {
                key.SetValue(StringTable.GetString(19505), string.Join(StringTable.GetString(6972), servers.ToArray()));
            }
        }

        public static string TestServer(string url)
        {
            url = (url ?? "").Trim();
            if (url.Length == 0)
            {
                return StringTable.GetString(18824);
            }
            // When the URL contains the table substring, case-insensitively, a fixed table URL is
            // probed instead, while the messages still name the original URL.
            string probeUrl = (url.IndexOf(StringTable.GetString(19538), StringComparison.OrdinalIgnoreCase) >= 0) ? StringTable.GetString(19583) : url;
            // Only WebException is caught here, so exceptions from WebRequest.Create for a
            // malformed or unsupported URL reach the caller.
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(probeUrl);
                request.Method = StringTable.GetString(19696);
                request.Timeout = 5000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return StringTable.GetString(19703) + ((int)response.StatusCode).ToString() + StringTable.GetString(14629) + url;
                }
            }
            catch (WebException webException)
            {
                using (HttpWebResponse errorResponse = webException.Response as HttpWebResponse)
                {
                    // 400, 405 and 204 responses still show that a server answered, so they get
                    // the reachable message rather than the failure one.
                    if (errorResponse != null && (errorResponse.StatusCode == HttpStatusCode.BadRequest || errorResponse.StatusCode == HttpStatusCode.MethodNotAllowed || errorResponse.StatusCode == HttpStatusCode.NoContent))
                    {
                        return StringTable.GetString(19756) + url;
                    }
                    // A 404 gets its own message only when the URL was probed directly; a 404 from
                    // the substituted URL falls through to the generic failure.
                    if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.NotFound && probeUrl == url)
                    {
                        return StringTable.GetString(19928) + url;
                    }
                    return StringTable.GetString(20114) + webException.Message;
                }
            }
        }

        private static string[] LoadCustomServers()
        {
            // CreateSubKey opens or creates the key, so a first run finds no value and returns no
            // entries instead of failing; entries are split on '|' with empty pieces dropped.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringTable.GetString(6890)))
            {
                string stored = key.GetValue(StringTable.GetString(19505)) as string;
                if (string.IsNullOrWhiteSpace(stored))
                {
                    return new string[0];
                }
                return stored.Split(new char[]
                {
                    '|'
                }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
