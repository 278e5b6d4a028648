using System.Collections.Generic;
using System.IO;

namespace App.Licensing
{
    internal static class FileFinder
    {
        /// <summary>
        /// The files in folder whose names match pattern, and in its subfolders too when recurse
        /// is true.
        /// </summary>
        public static IList<string> FindFiles(string folder, string pattern, bool recurse)
        {
            return Directory.GetFiles(folder, pattern, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }
    }
}
