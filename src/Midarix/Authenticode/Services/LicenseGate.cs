/*
 * Decides whether the app may run, either from a license code checked by a validator assembly
 * loaded at run time or from a 30-day trial counted from a start date kept in the current user's
 * registry. Load tries the stored code first and falls back to the trial; Activate checks a newly
 * entered code and saves it only when it is valid. Both go through ValidateCode, which returns
 * null when the validator file is absent. One registry key holds both the trial start and the
 * code. A separate helper writes a text report beside a given path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace Midarix.Authenticode.Services
{
	/// <summary>
	/// A default instance has every flag false, zero files per run and a null status.
	/// </summary>
	public sealed class LicenseGate
	{
		private bool isLicensed;

		private bool isTrial;

		private bool allowLaunch;

		private string statusText;

		private int trialFilesPerRun;

		public bool IsLicensed
		{
			get
			{
				return isLicensed;
			}
			internal set
			{
				isLicensed = value;
			}
		}

		public bool IsTrial
		{
			get
			{
				return isTrial;
			}
			internal set
			{
				isTrial = value;
			}
		}

		public bool AllowLaunch
		{
			get
			{
				return allowLaunch;
			}
			internal set
			{
				allowLaunch = value;
			}
		}

		public string StatusText
		{
			get
			{
				return statusText;
			}
			internal set
			{
				statusText = value;
			}
		}

		public int TrialFilesPerRun
		{
			get
			{
				return trialFilesPerRun;
			}
			internal set
			{
				trialFilesPerRun = value;
			}
		}

		public static LicenseGate Load()
		{
			string storedCode = ReadStoredLicenseCode();
			// The stored code is checked only when table entry 953 is non-blank, and that same
			// value is passed to the validator. A null or unlicensed result falls through to the
			// trial, so an invalid stored code does not end a trial that is still running.
			if (!string.IsNullOrWhiteSpace(storedCode) && !string.IsNullOrWhiteSpace(App.Licensing.StringTable.GetString(953)))
			{
				LicenseGate licenseGate = ValidateCode(storedCode);
				if (licenseGate != null && licenseGate.IsLicensed)
				{
					return licenseGate;
				}
			}
			DateTime dateTime = GetTrialStartDate();
			// A start 12 days ago gives daysUsed 12 and daysLeft 18. From day 30 on, daysLeft is
			// zero or less and launch is refused; a start date in the future gives more than 30.
			int daysUsed = (DateTime.Today - dateTime.Date).Days;
			int daysLeft = 30 - daysUsed;
			if (daysLeft > 0)
			{
				return new LicenseGate
				{
					IsTrial = true,
					AllowLaunch = true,
					TrialFilesPerRun = int.MaxValue,
					StatusText = App.Licensing.StringTable.GetString(14963) + daysLeft + App.Licensing.StringTable.GetString(14988)
				};
			}
			// The expired result has IsTrial false and TrialFilesPerRun 0.
			return new LicenseGate
			{
				AllowLaunch = false,
				StatusText = App.Licensing.StringTable.GetString(15101)
			};
		}

		/// <summary>
		/// When entry 953 is blank this refuses without validating. A null from ValidateCode gets
		/// its own status, and only a licensed result is saved, trimmed, so a failed attempt leaves
		/// any stored code unchanged.
		/// </summary>
		public static LicenseGate Activate(string licenseCode)
		{
			if (string.IsNullOrWhiteSpace(App.Licensing.StringTable.GetString(953)))
			{
				return new LicenseGate
				{
					AllowLaunch = false,
					StatusText = App.Licensing.StringTable.GetString(15226)
				};
			}
			LicenseGate licenseGate = ValidateCode(licenseCode);
			if (licenseGate == null)
			{
				return new LicenseGate
				{
					AllowLaunch = false,
					StatusText = App.Licensing.StringTable.GetString(15402)
				};
			}
			if (licenseGate.IsLicensed)
			{
				StoreLicenseCode(licenseCode.Trim());
			}
			return licenseGate;
		}

		/// <summary>
		/// Loads the validator assembly from the application base folder and returns null when the
		/// file is missing. A missing type gives a refusal that is not licensed. Otherwise it
		/// constructs the type with the trimmed code and entry 953, reads one property, and
		/// compares its text case-insensitively with the expected value.
		/// </summary>
		private static LicenseGate ValidateCode(string licenseCode)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, App.Licensing.StringTable.GetString(13673));
			if (!File.Exists(path))
			{
				return null;
			}
			Type type = Assembly.LoadFrom(path).GetType(App.Licensing.StringTable.GetString(13866));
			if (type == null)
			{
				return new LicenseGate
				{
					AllowLaunch = false,
					StatusText = App.Licensing.StringTable.GetString(15536)
				};
			}
			object validator = Activator.CreateInstance(type, licenseCode.Trim(), App.Licensing.StringTable.GetString(953));
			object value = type.GetProperty(App.Licensing.StringTable.GetString(14294)).GetValue(validator, null);
			// A null property value is replaced by a fixed text before the comparison, and the
			// failure status shows that same text.
			string text = ((value != null) ? value.ToString() : App.Licensing.StringTable.GetString(15603));
			bool isValid = string.Equals(text, App.Licensing.StringTable.GetString(15618), StringComparison.OrdinalIgnoreCase);
			return new LicenseGate
			{
				IsLicensed = isValid,
				AllowLaunch = isValid,
				TrialFilesPerRun = (isValid ? int.MaxValue : 0),
				StatusText = (isValid ? App.Licensing.StringTable.GetString(15666) : (App.Licensing.StringTable.GetString(15629) + text))
			};
		}

		private static DateTime GetTrialStartDate()
		{
			// CreateSubKey opens the key or creates it, so the first call also works. A value that
			// is missing or fails the exact invariant-culture format becomes today and is written
			// back, so the trial starts at the first call that finds no valid date.
			using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(App.Licensing.StringTable.GetString(6890)))
			{
				DateTime result;
				if (!DateTime.TryParseExact(registryKey.GetValue(App.Licensing.StringTable.GetString(15685)) as string, App.Licensing.StringTable.GetString(7098), CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
				{
					result = DateTime.Today;
					registryKey.SetValue(App.Licensing.StringTable.GetString(15685), result.ToString(App.Licensing.StringTable.GetString(7098), CultureInfo.InvariantCulture));
				}
				return result;
			}
		}

		private static string ReadStoredLicenseCode()
		{
			using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(App.Licensing.StringTable.GetString(6890)))
			{
				// Returns null when the value is absent or is not a string.
				return registryKey.GetValue(App.Licensing.StringTable.GetString(14271)) as string;
			}
		}

		private static void StoreLicenseCode(string value)
		{
			using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(App.Licensing.StringTable.GetString(6890)))
			{
				// Overwrites any code stored before.
				registryKey.SetValue(App.Licensing.StringTable.GetString(14271), value);
			}
		}
	}
}
namespace App.Licensing
{
	internal static class ReportWriter
	{
		/// <summary>
		/// The path may be a folder or a file; for folder\app.exe the report goes in folder. A bare
		/// file name has no folder part, so the current directory is used. The report always has
		/// the same file name and overwrites an earlier one, and its full path is returned.
		/// </summary>
		public static string WriteReport(string path, IList<string> lines)
		{
			string directoryName = (Directory.Exists(path) ? path : Path.GetDirectoryName(path));
			if (string.IsNullOrWhiteSpace(directoryName))
			{
				directoryName = Environment.CurrentDirectory;
			}
			string reportPath = Path.Combine(directoryName, StringTable.GetString(15706));
			StringBuilder stringBuilder = new StringBuilder();
			// Layout is a header line, the local time, a blank line, then each given line in
			// order.
			stringBuilder.AppendLine(StringTable.GetString(15763));
			stringBuilder.AppendLine(DateTime.Now.ToString(StringTable.GetString(5473)));
			stringBuilder.AppendLine();
			foreach (string line in lines)
			{
				stringBuilder.AppendLine(line);
			}
			File.WriteAllText(reportPath, stringBuilder.ToString());
			return reportPath;
		}
	}
}
