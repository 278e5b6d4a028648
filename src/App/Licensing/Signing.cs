/*
 * Finds a writable folder for two architecture-specific copies of a signing tool and unpacks them
 * from resources embedded in the running assembly. Resolve tries a machine-wide application-data
 * root first and a per-user one second. It proves each root by creating both architecture
 * subfolders and writing then deleting a probe file. The chosen root is cached in a static field,
 * which ActiveRoot, GetToolPath and extraction all read. A tool file counts as present only when
 * it exists and is non-empty. PayloadEventArgs carries a byte array and a completion flag for
 * event handlers.
 */
using System;
using System.IO;
using System.Text;

namespace App.Licensing
{
    internal static class SignToolLocator
    {
        public const string SignTool64FileName = "Midarix.Authenticode.signtool.x64.exe";
        public const string SignTool32FileName = "Midarix.Authenticode.signtool.x86.exe";

        /// <summary>
        /// Set only by Resolve, and only after a root passes TryUseRoot. When both roots fail it
        /// stays null, so ActiveRoot falls back to the common root even though Resolve reported the
        /// user root.
        /// </summary>
        private static string _cachedRootDirectory;

        /// <summary>
        /// The fallback path is recomputed on every read and is never stored in the cache.
        /// </summary>
        public static string ActiveRoot
        {
            get
            {
                string root = SignToolLocator._cachedRootDirectory;
                if (root == null)
                {
                    root = SignToolLocator.CommonAppDataRoot();
                }
                return root;
            }
        }

        public static bool Is64BitOs
        {
            get
            {
                return Environment.Is64BitOperatingSystem;
            }
        }

        /// <summary>
        /// Returns entry 17424 on a 32-bit OS and 17417 otherwise. These same entries name the
        /// architecture subfolders used by Resolve and TryUseRoot.
        /// </summary>
        public static string PlatformFolder
        {
            get
            {
                if (!SignToolLocator.Is64BitOs)
                {
                    return StringTable.GetString(17424);
                }
                return StringTable.GetString(17417);
            }
        }

        /// <summary>
        /// True only when both resources are present, matched case-insensitively.
        /// </summary>
        public static bool HasEmbeddedSignTool
        {
            get
            {
                string[] manifestResourceNames = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
                return SignToolLocator.ContainsResource(manifestResourceNames, StringTable.GetString(17746)) && SignToolLocator.ContainsResource(manifestResourceNames, StringTable.GetString(17815));
            }
        }

        /// <summary>
        /// If both roots fail, Detail ends up as entry 17884, overwriting the exception message
        /// TryUseRoot stored. Both Ready flags stay false and the cache is left unset.
        /// </summary>
        public static SignToolStatus Resolve()
        {
            SignToolStatus result = new SignToolStatus();
            string commonRoot = SignToolLocator.CommonAppDataRoot();
            string userRoot = SignToolLocator.UserDataRoot();
            if (SignToolLocator.TryUseRoot(commonRoot, result))
            {
                result.Root = commonRoot;
                result.UsedAppData = false;
            }
            else if (SignToolLocator.TryUseRoot(userRoot, result))
            {
                result.Root = userRoot;
                result.UsedAppData = true;
            }
            else
            {
                result.Root = userRoot;
                result.UsedAppData = true;
                result.Detail = StringTable.GetString(17884);
                return result;
            }
            // This must come before extraction, because TryExtractArtifact builds its paths from
            // ActiveRoot.
            SignToolLocator._cachedRootDirectory = result.Root;
            result.X64Ready = SignToolLocator.TryExtractArtifact(StringTable.GetString(17417));
            result.X86Ready = SignToolLocator.TryExtractArtifact(StringTable.GetString(17424));
            // Replaces any exception message left in Detail by a failed common-root probe.
            result.Detail = SignToolLocator.BuildDetail(result);
            return result;
        }

        /// <summary>
        /// The architecture is used directly as the subfolder name. While the cache is empty, every
        /// call runs Resolve again, which also re-extracts both tools. A tool still missing or
        /// empty after one extra extraction attempt causes an InvalidOperationException naming the
        /// architecture and the path.
        /// </summary>
        public static string GetToolPath(string architecture)
        {
            if (string.IsNullOrEmpty(SignToolLocator._cachedRootDirectory))
            {
                SignToolLocator.Resolve();
            }
            string toolPath = Path.Combine(SignToolLocator.ActiveRoot, architecture, StringTable.GetString(18014));
            if (!SignToolLocator.FileExists(toolPath))
            {
                SignToolLocator.TryExtractArtifact(architecture);
            }
            if (!SignToolLocator.FileExists(toolPath))
            {
                throw new InvalidOperationException(architecture + StringTable.GetString(18039) + toolPath);
            }
            return toolPath;
        }

        /// <summary>
        /// CreateDirectory also succeeds when the folder already exists, so the probe write is what
        /// confirms write access. Any exception stores its message in Detail and yields false.
        /// </summary>
        private static bool TryUseRoot(string root, SignToolStatus state)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(root, StringTable.GetString(17417)));
                Directory.CreateDirectory(Path.Combine(root, StringTable.GetString(17424)));
                string probePath = Path.Combine(root, StringTable.GetString(18108));
                File.WriteAllText(probePath, StringTable.GetString(14861));
                File.Delete(probePath);
                return true;
            }
            catch (Exception ex)
            {
                state.Detail = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Whenever the resource exists, the tool is rewritten on each call, even if a good copy is
        /// already present.
        /// </summary>
        private static bool TryExtractArtifact(string architecture)
        {
            string folder = Path.Combine(SignToolLocator.ActiveRoot, architecture);
            Directory.CreateDirectory(folder);
            string toolPath = Path.Combine(folder, StringTable.GetString(18014));
            // Only entry 17417 selects resource 17746. Any other architecture string gets resource
            // 17815.
            string resourceName = (architecture == StringTable.GetString(17417) ? StringTable.GetString(17746) : StringTable.GetString(17815));
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // With no embedded resource, success depends only on a copy already on disk.
                if (stream == null)
                {
                    return SignToolLocator.FileExists(toolPath);
                }
                // The temporary name is the tool path plus entry 18137. Writing there first means
                // a partial copy never sits under the real name.
                string tempPath = toolPath + StringTable.GetString(18137);
                using (FileStream fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.CopyTo(fileStream);
                }
                // An empty stream returns false without checking for an older copy at the tool
                // path.
                if (new FileInfo(tempPath).Length == 0L)
                {
                    File.Delete(tempPath);
                    return false;
                }
                // File.Move throws when the target already exists, so the old copy is deleted
                // first. A copy in use, as by another instance, can't be deleted: it stays, and the
                // new one is dropped.
                try
                {
                    if (File.Exists(toolPath))
                    {
                        File.Delete(toolPath);
                    }
                    File.Move(tempPath, toolPath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    File.Delete(tempPath);
                }
            }
            // When replacement failed, the older copy is what gets checked here.
            return SignToolLocator.FileExists(toolPath);
        }

        /// <summary>
        /// Produces four lines: a root-kind label, the root path, the x64 status and the x86
        /// status. The last line has no trailing newline.
        /// </summary>
        private static string BuildDetail(SignToolStatus state)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(state.UsedAppData ? StringTable.GetString(18183) : StringTable.GetString(18146))
                .AppendLine(state.Root)
                .AppendLine(state.X64Ready ? StringTable.GetString(18474) : StringTable.GetString(18272))
                .Append(state.X86Ready ? StringTable.GetString(18733) : StringTable.GetString(18531));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Zero-length files count as missing, so an interrupted or empty write is treated like no
        /// file.
        /// </summary>
        private static bool FileExists(string candidate)
        {
            if (File.Exists(candidate))
            {
                return new FileInfo(candidate).Length > 0L;
            }
            return false;
        }

        /// <summary>
        /// Both roots share the same two subfolder names, entries 18790 and 18799, and differ only
        /// in the base special folder.
        /// </summary>
        private static string CommonAppDataRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.GetString(18790), StringTable.GetString(18799));
        }

        private static string UserDataRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString(18790), StringTable.GetString(18799));
        }

        /// <summary>
        /// Linear scan with ordinal, case-insensitive comparison. An empty array yields false.
        /// </summary>
        private static bool ContainsResource(string[] resources, string name)
        {
            foreach (string text in resources)
            {
                if (string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The constructor and fields are internal, so only this assembly creates instances. A handler
    /// can replace Payload or set IsCompleted, which starts out false, through the public
    /// properties.
    /// </summary>
    public class PayloadEventArgs : EventArgs
    {
        internal byte[] PayloadData;
        internal bool CompletedFlag = false;

        internal PayloadEventArgs(byte[] payloadData)
        {
            PayloadData = payloadData;
        }

        public byte[] Payload
        {
            get
            {
                return PayloadData;
            }
            set
            {
                PayloadData = value;
            }
        }

        public bool IsCompleted
        {
            get
            {
                return CompletedFlag;
            }
            set
            {
                CompletedFlag = value;
            }
        }
    }
}
