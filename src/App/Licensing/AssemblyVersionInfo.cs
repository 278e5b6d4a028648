/*
 * Reports this assembly's version in three forms, each falling back to the same string-table text
 * when the metadata it reads is absent.
 */
using System;
using System.Reflection;

namespace App.Licensing
{
    internal static class AssemblyVersionInfo
    {
        private static readonly Assembly assembly = typeof(AssemblyVersionInfo).Assembly;

        public static string VersionString
        {
            get
            {
                var version = assembly.GetName().Version;
                return version != null ? version.ToString() : StringTable.GetString(15603);
            }
        }

        public static string InformationalVersion
        {
            get
            {
                return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? StringTable.GetString(15603);
            }
        }

        public static string FileVersion
        {
            get
            {
                var attribute = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                return attribute?.Version ?? assembly.GetName().Version?.ToString(3) ?? StringTable.GetString(15603);
            }
        }
    }
}
