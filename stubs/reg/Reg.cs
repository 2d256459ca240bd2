// Stand-in for the Windows "reg import" command: imports a .reg file (REGEDIT4 or version 5.00)
// into the registry, which under Mono is the file tree below /etc/mono/registry (HKLM) or
// ~/.mono/registry (HKCU). Supports keys, [-key] deletion, "name"=- deletion, @ (default value),
// strings, dword: and hex: / hex(n): values with line continuations.
namespace Reg
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using Microsoft.Win32;

	public static class Program
	{
		public static int Main(string[] args)
		{
			// Exactly two arguments are accepted, so adding a /reg:32 or /reg:64 switch gives the
			// usage error and exit code 1, unlike Windows reg import, which takes either switch.
			if (args.Length != 2 || !string.Equals(args[0], "import", StringComparison.OrdinalIgnoreCase))
			{
				Console.Error.WriteLine("Usage: reg import <file.reg>");
				return 1;
			}
			try
			{
				Import(File.ReadAllText(args[1]));
				Console.WriteLine("The operation completed successfully.");
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("ERROR: " + e.Message);
				return 1;
			}
		}

		public static void Import(string text)
		{
			RegistryKey key = null;
			foreach (string line in JoinContinuations(text))
			{
				if (line.StartsWith("[-"))
				{
					Close(ref key);
					string path;
					RegistryKey root = Root(line.Substring(2, line.Length - 3), out path);
					root.DeleteSubKeyTree(path, false);
				}
				else if (line.StartsWith("["))
				{
					Close(ref key);
					string path;
					key = Root(line.Substring(1, line.Length - 2), out path).CreateSubKey(path);
				}
				else if (key != null && (line.StartsWith("\"") || line.StartsWith("@=")))
				{
					int end = line.StartsWith("@") ? 0 : ClosingQuote(line, 1);
					string name = end == 0 ? "" : Unescape(line.Substring(1, end - 1));
					string data = line.Substring(line.IndexOf('=', end) + 1).Trim();
					SetValue(key, name, data);
				}
			}
			Close(ref key);
		}

		private static void SetValue(RegistryKey key, string name, string data)
		{
			if (data == "-")
			{
				key.DeleteValue(name, false);
			}
			else if (data.StartsWith("\""))
			{
				key.SetValue(name, Unescape(data.Substring(1, ClosingQuote(data, 1) - 1)), RegistryValueKind.String);
			}
			else if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
			{
				key.SetValue(name, unchecked((int)uint.Parse(data.Substring(6), NumberStyles.HexNumber)), RegistryValueKind.DWord);
			}
			else if (data.StartsWith("hex", StringComparison.OrdinalIgnoreCase))
			{
				int colon = data.IndexOf(':');
				string kind = data.Substring(3, colon - 3);
				List<byte> bytes = new List<byte>();
				foreach (string b in data.Substring(colon + 1).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				{
					bytes.Add(byte.Parse(b, NumberStyles.HexNumber));
				}
				byte[] raw = bytes.ToArray();
				string chars = Encoding.Unicode.GetString(raw).TrimEnd('\0');
				switch (kind.ToLowerInvariant())
				{
					case "(2)":
						key.SetValue(name, chars, RegistryValueKind.ExpandString);
						break;
					case "(7)":
						key.SetValue(name, chars.Split('\0'), RegistryValueKind.MultiString);
						break;
					case "(b)":
						key.SetValue(name, BitConverter.ToInt64(raw, 0), RegistryValueKind.QWord);
						break;
					// Any other hex(n), such as hex(0) or hex(4), is stored as Binary in this
					// stub, whereas Windows stores the value with type n.
					default:
						key.SetValue(name, raw, RegistryValueKind.Binary);
						break;
				}
			}
			else
			{
				throw new FormatException("Unsupported value: " + data);
			}
		}

		private static RegistryKey Root(string fullPath, out string path)
		{
			int slash = fullPath.IndexOf('\\');
			string hive = slash < 0 ? fullPath : fullPath.Substring(0, slash);
			path = slash < 0 ? "" : fullPath.Substring(slash + 1);
			switch (hive.ToUpperInvariant())
			{
				case "HKEY_LOCAL_MACHINE":
				case "HKLM":
					return Registry.LocalMachine;
				case "HKEY_CURRENT_USER":
				case "HKCU":
					return Registry.CurrentUser;
				case "HKEY_USERS":
				case "HKU":
					return Registry.Users;
				case "HKEY_CLASSES_ROOT":
				case "HKCR":
					return Registry.ClassesRoot;
				default:
					throw new FormatException("Unknown registry hive: " + hive);
			}
		}

		/// <summary>
		/// Yields the trimmed lines, with lines ending in a backslash joined to the next one.
		/// </summary>
		private static IEnumerable<string> JoinContinuations(string text)
		{
			StringBuilder current = new StringBuilder();
			foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
			{
				string line = raw.Trim();
				if (line.EndsWith(",\\"))
				{
					current.Append(line, 0, line.Length - 1);
					continue;
				}
				current.Append(line);
				yield return current.ToString();
				current.Clear();
			}
		}

		private static int ClosingQuote(string s, int start)
		{
			for (int i = start; i < s.Length; i++)
			{
				if (s[i] == '\\')
				{
					i++;
				}
				else if (s[i] == '"')
				{
					return i;
				}
			}
			throw new FormatException("Missing closing quote: " + s);
		}

		private static string Unescape(string s)
		{
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				builder.Append(s[i] == '\\' && i + 1 < s.Length ? s[++i] : s[i]);
			}
			return builder.ToString();
		}

		private static void Close(ref RegistryKey key)
		{
			if (key != null)
			{
				key.Close();
				key = null;
			}
		}
	}
}
