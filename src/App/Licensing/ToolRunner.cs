/*
 * Builds command lines for an external tool and runs it as a hidden child process, capturing its
 * text. Signing requests check their inputs, append options in a fixed order and usually go
 * through RunWithFallback, which repeats the run in the other platform folder when the first run
 * fails with output matching a retry marker. Verification and the dryRun signing path run once in
 * the current platform folder. ClassifyFailure turns a run's output into a message by the first
 * marker it finds. Every argument value passes through Quote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace App.Licensing
{
	internal static class ToolRunner
	{
		/// <summary>
		/// A blank thumbprint throws. The path and password options are added only when non-blank,
		/// and the target always comes last. With dryRun true the command runs once in the current
		/// platform folder with no retry; otherwise it goes through RunWithFallback.
		/// </summary>
		public static ProcessResult RunSign(string thumbprint, string target, string certificatePath, string certificatePassword, bool dryRun)
		{
			if (string.IsNullOrWhiteSpace(thumbprint))
			{
				throw new InvalidOperationException(StringTable.GetString(15828));
			}
			StringBuilder stringBuilder = new StringBuilder();
			// Thumbprint, path and password are trimmed before quoting, but the target is quoted
			// exactly as given.
			stringBuilder.Append(StringTable.GetString(15893)).Append(Quote(thumbprint.Trim()));
			stringBuilder.Append(StringTable.GetString(15916));
			if (!string.IsNullOrWhiteSpace(certificatePath))
			{
				stringBuilder.Append(StringTable.GetString(15961)).Append(Quote(certificatePath.Trim()));
			}
			if (!string.IsNullOrWhiteSpace(certificatePassword))
			{
				stringBuilder.Append(StringTable.GetString(15972)).Append(Quote(certificatePassword.Trim()));
			}
			stringBuilder.Append(StringTable.GetString(15981)).Append(Quote(target));
			if (!dryRun)
			{
				return RunWithFallback(stringBuilder.ToString());
			}
			return RunTool(SignToolLocator.PlatformFolder, stringBuilder.ToString());
		}

		/// <summary>
		/// At least one file is required. A non-blank manifestPath selects the manifest option and
		/// makes the thumbprint optional; approvedRoot is added only alongside a manifest and only
		/// when non-empty. Without a manifest, a blank thumbprint throws.
		/// </summary>
		public static ProcessResult RunWithFiles(string thumbprint, string[] filePaths, string certificatePath, string certificatePassword, string manifestPath, string approvedRoot)
		{
			if (filePaths == null || filePaths.Length == 0)
			{
				throw new InvalidOperationException(StringTable.GetString(15990));
			}
			bool useManifest = !string.IsNullOrWhiteSpace(manifestPath);
			if (!useManifest && string.IsNullOrWhiteSpace(thumbprint))
			{
				throw new InvalidOperationException(StringTable.GetString(16025));
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(StringTable.GetString(16096));
			if (useManifest)
			{
				stringBuilder.Append(StringTable.GetString(16107)).Append(Quote(manifestPath.Trim()));
				if (!string.IsNullOrEmpty(approvedRoot))
				{
					stringBuilder.Append(StringTable.GetString(16114)).Append(Quote(approvedRoot));
				}
			}
			else
			{
				stringBuilder.Append(StringTable.GetString(16123)).Append(Quote(thumbprint.Trim()));
			}
			stringBuilder.Append(StringTable.GetString(15916));
			if (!string.IsNullOrWhiteSpace(certificatePath))
			{
				stringBuilder.Append(StringTable.GetString(15961)).Append(Quote(certificatePath.Trim()));
			}
			if (!string.IsNullOrWhiteSpace(certificatePassword))
			{
				stringBuilder.Append(StringTable.GetString(15972)).Append(Quote(certificatePassword.Trim()));
			}
			stringBuilder.Append(StringTable.GetString(16136));
			// Files follow the fixed marker in the given order, each after a space and quoted on
			// its own.
			foreach (string filePath in filePaths)
			{
				stringBuilder.Append(' ').Append(Quote(filePath));
			}
			return RunWithFallback(stringBuilder.ToString());
		}

		public static ProcessResult RunVerify(string target)
		{
			return RunTool(SignToolLocator.PlatformFolder, StringTable.GetString(16143) + Quote(target));
		}

		/// <summary>
		/// Checks run in order and the first match wins, so output holding markers for two cases
		/// gets the earlier message. Matching is a case-insensitive substring search, and null
		/// output is treated as empty, which reaches the final default.
		/// </summary>
		public static string ClassifyFailure(string output)
		{
			string text = output ?? string.Empty;
			if (text.IndexOf(StringTable.GetString(16180), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return StringTable.GetString(16233);
			}
			if (text.IndexOf(StringTable.GetString(16383), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return StringTable.GetString(16398);
			}
			// This case needs its first marker plus at least one of the two others.
			if (text.IndexOf(StringTable.GetString(726), StringComparison.OrdinalIgnoreCase) >= 0 && (text.IndexOf(StringTable.GetString(16538), StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf(StringTable.GetString(8500), StringComparison.OrdinalIgnoreCase) >= 0))
			{
				return StringTable.GetString(16551);
			}
			// The same marker also triggers a retry in ShouldRetryOtherPlatform.
			if (text.IndexOf(StringTable.GetString(16719), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return StringTable.GetString(16742);
			}
			if (text.IndexOf(StringTable.GetString(16968), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return StringTable.GetString(17025);
			}
			return StringTable.GetString(17255);
		}

		private static ProcessResult RunWithFallback(string arguments)
		{
			string platformFolder = SignToolLocator.PlatformFolder;
			ProcessResult result = RunTool(platformFolder, arguments);
			// A success, or a failure without a retry marker, is returned unchanged with no second
			// run.
			if (result.Succeeded || !ShouldRetryOtherPlatform(result.Output))
			{
				return result;
			}
			// Only two folder values are known here: the first swaps to the second, and any other
			// value swaps to the first.
			string otherFolder = ((platformFolder == StringTable.GetString(17417)) ? StringTable.GetString(17424) : StringTable.GetString(17417));
			try
			{
				ProcessResult retryResult = RunTool(otherFolder, arguments);
				// The retry's output is prefixed with a note naming both folders so the caller can
				// see a fallback happened; its exit code is kept as is.
				retryResult.Output = StringTable.GetString(17431) + otherFolder + StringTable.GetString(17458) + platformFolder + StringTable.GetString(17503) + Environment.NewLine + retryResult.Output;
				return retryResult;
			}
			catch (InvalidOperationException)
			{
				// If the run in the other folder throws InvalidOperationException, the first
				// failure is returned instead.
				return result;
			}
		}

		/// <summary>
		/// True when the output contains either of two markers, compared case-insensitively.
		/// </summary>
		private static bool ShouldRetryOtherPlatform(string output)
		{
			string text = output ?? string.Empty;
			if (text.IndexOf(StringTable.GetString(17550), StringComparison.OrdinalIgnoreCase) < 0)
			{
				return text.IndexOf(StringTable.GetString(16719), StringComparison.OrdinalIgnoreCase) >= 0;
			}
			return true;
		}

		private static ProcessResult RunTool(string platformFolder, string arguments)
		{
			return RunProcess(SignToolLocator.GetToolPath(platformFolder), arguments);
		}

		/// <summary>
		/// The tool runs without a shell or window, with its own folder as the working directory.
		/// Standard output and error are joined by a newline and trimmed, so an empty error stream
		/// leaves no trailing newline.
		/// </summary>
		private static ProcessResult RunProcess(string exe, string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo
			{
				FileName = exe,
				Arguments = arguments,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
				WorkingDirectory = Path.GetDirectoryName(exe)
			}))
			{
				// Error text is read alongside the output, so neither pipe can fill and block the tool.
				Task<string> errorTask = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				string error = errorTask.Result;
				// Reaching the end of output does not mean the process has exited; waiting first
				// keeps ExitCode from being read too early.
				process.WaitForExit();
				return new ProcessResult
				{
					ExitCode = process.ExitCode,
					Output = (output + Environment.NewLine + error).Trim()
				};
			}
		}

		/// <summary>
		/// Wraps the value in a delimiter and replaces each delimiter inside it with another
		/// string, so an embedded delimiter does not end the argument early. A null value throws on
		/// Replace.
		/// </summary>
		private static string Quote(string value)
		{
			return StringTable.GetString(14955) + value.Replace(StringTable.GetString(14955), StringTable.GetString(17563)) + StringTable.GetString(14955);
		}
	}
}
