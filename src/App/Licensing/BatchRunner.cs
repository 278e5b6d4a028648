/*
 * Runs a command-line batch that optionally signs files and then verifies them, and reads XML into
 * a light node tree with typed attribute lookups. Run parses arguments into a case-insensitive
 * option map and checks the license. It then collects files through FileFinder and passes each one
 * to ToolRunner, signing first when asked, then verifying. Every outcome is recorded through
 * ActivityLog. ConfigNode stands apart from that flow: ReadTree turns an XmlReader stream into
 * nested nodes, and the GetAttribute overloads fall back to a caller's default whenever a value is
 * absent or will not parse.
 */
using System;
using System.Collections;
using System.Xml;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Linq;
using System.Globalization;

namespace App.Licensing
{
	internal static class BatchRunner
	{
		/// <summary>
		/// Exit codes are 0 for the early-exit option or all files passing, 2 when the license
		/// refuses launch or a trial run has too many files, and 1 for any file failure or any
		/// exception.
		/// </summary>
		public static int Run(string[] args)
		{
			try
			{
				Dictionary<string, string> options = ParseArguments(args);
				Midarix.Authenticode.Services.LicenseGate license;
				string sourceDir;
				string pattern;
				IList<string> files;
				bool signRequested;
				string certificatePath;
				string timestampUrl;
				string digest;
				int failures;
				IEnumerator<string> enumerator;
				// This check comes before the license load, so it prints three lines and returns 0
				// even when the license would block launch.
				if (options.ContainsKey(StringTable.GetString(36)))
				{
					Console.WriteLine(StringTable.GetString(45));
					Console.WriteLine(StringTable.GetString(255));
					Console.WriteLine(StringTable.GetString(344));
					return 0;
				}
				license = Midarix.Authenticode.Services.LicenseGate.Load();
				if (!license.AllowLaunch)
				{
					Console.Error.WriteLine(license.StatusText);
					return 2;
				}
				sourceDir = RequireValue(options, StringTable.GetString(516));
				pattern = (options.ContainsKey(StringTable.GetString(529)) ? options[StringTable.GetString(529)] : StringTable.GetString(550));
				// The third argument is true unless option 599 is present.
				files = FileFinder.FindFiles(sourceDir, pattern, !options.ContainsKey(StringTable.GetString(599)));
				if (license.IsTrial)
				{
					// An oversized trial batch is rejected whole before any file is touched: with
					// TrialFilesPerRun of 5, six files return 2, while exactly five proceed.
					if (files.Count > license.TrialFilesPerRun)
					{
						Console.Error.WriteLine(StringTable.GetString(624) + license.TrialFilesPerRun.ToString() + StringTable.GetString(665));
						return 2;
					}
				}
				signRequested = options.ContainsKey(StringTable.GetString(696));
				// The certificate path is required only when signing, and otherwise stays empty
				// for the log entries.
				certificatePath = (signRequested ? RequireValue(options, StringTable.GetString(705)) : string.Empty);
				timestampUrl = (options.ContainsKey(StringTable.GetString(726)) ? options[StringTable.GetString(726)] : StringTable.GetString(745));
				digest = (options.ContainsKey(StringTable.GetString(804)) ? options[StringTable.GetString(804)] : StringTable.GetString(827));
				failures = 0;
				enumerator = files.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						string file = enumerator.Current;
						ProcessResult result;
						if (signRequested)
						{
							// A file whose signing fails is counted once, logged with the exit
							// code, and skipped, so RunVerify never sees it.
							ProcessResult signResult = ToolRunner.RunSign(certificatePath, file, timestampUrl, digest, options.ContainsKey(StringTable.GetString(862)));
							Console.WriteLine(signResult.Output);
							if (!signResult.Succeeded)
							{
								failures++;
								Console.Error.WriteLine(ToolRunner.ClassifyFailure(signResult.Output));
								ActivityLog.AppendEntry(StringTable.GetString(696), file, certificatePath, false, StringTable.GetString(877) + signResult.ExitCode.ToString());
								continue;
							}
						}
						// Verification runs for every file when not signing, and after each
						// successful sign when signing.
						result = ToolRunner.RunVerify(file);
						Console.WriteLine(result.Output);
						if (!result.Succeeded)
						{
							failures++;
						}
						// The log action is the sign key when signing and entry 888 otherwise; the
						// message is entry 901 on success, or entry 877 followed by the verify
						// exit code.
						ActivityLog.AppendEntry(signRequested ? StringTable.GetString(696) : StringTable.GetString(888), file, certificatePath, result.Succeeded, result.Succeeded ? StringTable.GetString(901) : (StringTable.GetString(877) + result.ExitCode.ToString()));
					}
				}
				finally
				{
					if (enumerator != null)
					{
						enumerator.Dispose();
					}
				}
				// Sign and verify failures share one counter, so any nonzero total gives 1.
				return failures != 0 ? 1 : 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}

		/// <summary>
		/// Throws when the key is missing, or its value is null, empty or whitespace, with entry
		/// 918 followed by the key as the message.
		/// </summary>
		private static string RequireValue(Dictionary<string, string> options, string key)
		{
			string value;
			if (!options.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
			{
				throw new InvalidOperationException(StringTable.GetString(918) + key);
			}
			return value;
		}

		/// <summary>
		/// An argument that lacks the prefix and is not consumed as a value is ignored. A repeated
		/// key keeps its last value. With args prefix+"a", "x", prefix+"b", the result is a="x" and
		/// b set to entry 944.
		/// </summary>
		private static Dictionary<string, string> ParseArguments(string[] args)
		{
			Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int index = 0; index < args.Length; index++)
			{
				string arg = args[index];
				if (arg.StartsWith(StringTable.GetString(939), StringComparison.Ordinal))
				{
					// The key is everything after the first two characters of the argument.
					string key = arg.Substring(2);
					if (index + 1 < args.Length)
					{
						if (!args[index + 1].StartsWith(StringTable.GetString(939), StringComparison.Ordinal))
						{
							// Pre-incrementing the index consumes the value, so the loop does not
							// examine it again.
							options[key] = args[++index];
							continue;
						}
					}
					options[key] = StringTable.GetString(944);
				}
			}
			return options;
		}
	}

	/// <summary>
	/// The childList and attributes fields stay null until the Children or Attributes getter
	/// allocates them; HasChildren, FirstChild and LastChild read the fields directly and never
	/// allocate.
	/// </summary>
	internal class ConfigNode
	{
		internal string name;

		internal ArrayList childList;

		internal Hashtable attributes;

		internal ConfigNode()
		{
		}

		public override string ToString()
		{
			return this.name;
		}

		internal bool HasChildren
		{
			get
			{
				return this.childList != null && this.childList.Count > 0;
			}
		}

		internal ArrayList Children
		{
			get
			{
				if (this.childList == null)
				{
					this.childList = new ArrayList();
				}
				return this.childList;
			}
		}

		internal ConfigNode FirstChild
		{
			get
			{
				if (this.childList == null || this.childList.Count < 1)
				{
					return null;
				}
				return this.childList[0] as ConfigNode;
			}
		}

		internal ConfigNode LastChild
		{
			get
			{
				if (this.childList == null || this.childList.Count < 1)
				{
					return null;
				}
				return this.childList[this.childList.Count - 1] as ConfigNode;
			}
		}

		internal Hashtable Attributes
		{
			get
			{
				if (this.attributes == null)
				{
					this.attributes = new Hashtable();
				}
				return this.attributes;
			}
		}

		/// <summary>
		/// A nameless synthetic root sits at the bottom of the stack and is returned, so top-level
		/// elements become its children. Each element attaches to the current stack top. Text,
		/// comments and other node types are ignored. Attributes are keyed by local name, and
		/// Hashtable.Add throws if two attributes on one element share a local name.
		/// </summary>
		internal static ConfigNode ReadTree(XmlReader reader)
		{
			ArrayList stack = new ArrayList();
			stack.Add(new ConfigNode());
			while (reader.Read())
			{
				switch (reader.NodeType)
				{
				default:
					break;
				case XmlNodeType.Element:
				{
					// IsEmptyElement must be read before moving onto the attributes, because once
					// the reader sits on an attribute it reports false.
					bool isEmpty = reader.IsEmptyElement;
					ConfigNode node = new ConfigNode();
					node.name = reader.Name;
					if (reader.HasAttributes)
					{
						reader.MoveToFirstAttribute();
						node.Attributes.Add(reader.LocalName, reader.Value);
						while (reader.MoveToNextAttribute())
						{
							node.Attributes.Add(reader.LocalName, reader.Value);
						}
					}
					{
						ConfigNode parent = stack[stack.Count - 1] as ConfigNode;
						parent.Children.Add(node);
					}
					// Self-closing elements produce no EndElement, so pushing them would leave the
					// stack unbalanced.
					if (!isEmpty)
					{
						stack.Add(node);
					}
					break;
				}
				case XmlNodeType.EndElement:
					stack.RemoveAt(stack.Count - 1);
					break;
				}
			}
			return stack[0] as ConfigNode;
		}

		/// <summary>
		/// Only direct children are searched, using case-sensitive ordinal string equality, and a
		/// new list is returned, which is empty when nothing matches.
		/// </summary>
		internal ArrayList SelectByName(string name)
		{
			ArrayList matches = new ArrayList();
			if (this.childList == null)
			{
				return matches;
			}
			ConfigNode child;
			IEnumerator enumerator = this.childList.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					child = (ConfigNode)enumerator.Current;
					if (child.name == name)
					{
						matches.Add(child);
					}
				}
			}
			finally
			{
				IDisposable disposable = enumerator as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			return matches;
		}

		/// <summary>
		/// Each overload returns the default when attributes is null, the key is absent, or parsing
		/// throws. For example, "12" gives 12, while "1,000" and "abc" both give the default.
		/// </summary>
		internal int GetAttribute(string name, int defaultValue)
		{
			int result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					object value = this.attributes[name];
					if (value != null)
					{
						result = int.Parse((string)value, CultureInfo.InvariantCulture.NumberFormat);
					}
				}
			}
			catch
			{
			}
			return result;
		}

		internal long GetAttribute(string name, long defaultValue)
		{
			long result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					object value = this.attributes[name];
					if (value != null)
					{
						result = long.Parse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat);
					}
				}
			}
			catch
			{
			}
			return result;
		}

		internal float GetAttribute(string name, float defaultValue)
		{
			float result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					object value = this.attributes[name];
					if (value != null)
					{
						result = float.Parse((string)value, CultureInfo.InvariantCulture.NumberFormat);
					}
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// The value is a tick count: "0" yields DateTime.MinValue, and ticks outside DateTime's
		/// range throw inside the try and fall back to the default.
		/// </summary>
		internal DateTime GetAttribute(string name, DateTime defaultValue)
		{
			DateTime result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					object value = this.attributes[name];
					if (value != null)
					{
						long ticks = long.Parse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat);
						result = new DateTime(ticks);
					}
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// bool.Parse accepts "true" or "false" in any case, so "1" or "yes" returns the default.
		/// </summary>
		internal bool GetAttribute(string name, bool defaultValue)
		{
			bool result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					object value = this.attributes[name];
					if (value != null)
					{
						result = bool.Parse((string)value);
					}
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// The stored value is returned unconverted, as the raw attribute text.
		/// </summary>
		internal string GetAttribute(string name, string defaultValue)
		{
			string result = defaultValue;
			try
			{
				if (this.attributes != null)
				{
					object value = this.attributes[name];
					if (value != null)
					{
						result = (string)value;
					}
				}
			}
			catch
			{
			}
			return result;
		}
	}
}
