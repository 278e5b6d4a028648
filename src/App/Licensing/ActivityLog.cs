using System;
using System.IO;

namespace App.Licensing
{
    internal static class ActivityLog
    {
        /// <summary>
        /// Appends one tab-separated line, starting with the local time, to the log in the data
        /// root that Program writes its own file to.
        /// </summary>
        public static void AppendEntry(string action, string file, string certificate, bool succeeded, string detail)
        {
            string path = Path.Combine(SignToolLocator.ActiveRoot, "activity.log");
            string line = string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), action, file, certificate, succeeded ? "OK" : "FAILED", detail);
            File.AppendAllText(path, line + Environment.NewLine);
        }
    }
}
