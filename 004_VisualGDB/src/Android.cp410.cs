/*
 * Runs the AAPT tool twice against an APK: once to find the native libraries it ships for each
 * ABI, and once to rebuild its binary manifest as an XmlDocument. The constructor checks the AAPT
 * path, lists the archive to fill Abis, then dumps the manifest tree to fill ManifestDocument.
 * Each step throws when AAPT gives no output or exits nonzero. Manifest parsing works line by
 * line: TryParseLine turns each indented dump line into a reused ManifestLine, and ParseElement
 * nests elements and attributes by comparing indentation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

internal class ApkInspector
{
	public ApkInspector(string apkFile, string aaptPath)
	{
		if (!File.Exists(aaptPath))
		{
			throw new System.Exception("Cannot execute AAPT: no such file");
		}
		this.ReadLibraries(apkFile, aaptPath);
		this.ReadManifest(apkFile, aaptPath);
	}

	private void ReadLibraries(string apkFile, string aaptPath)
	{
		ProcessRunner2 runner = new ProcessRunner2(aaptPath, string.Format("l \"{0}\"", apkFile), null, null, null, false);
		System.Collections.Generic.List<string> list = runner.ReadOutputLines(false, false);
		if (list == null)
		{
			throw new System.Exception("Failed to dump APK contents with AAPT");
		}
		if (runner.ExitCode != 0)
		{
			throw new System.Exception("Failed to dump APK contents with AAPT: " + string.Join("\n", list.ToArray()));
		}
		string alternateGDBServerName = AppHost.ActionRunner.Settings.Android.Tweaking.AlternateGDBServerName;
		foreach (string text in list)
		{
			if (text.StartsWith("lib/"))
			{
				// The search starts at index 5 so the slash ending "lib/" is skipped. For
				// "lib/armeabi-v7a/libfoo.so" the slash is found at 15, giving ABI "armeabi-v7a"
				// (Substring(4, 11)) and file name "libfoo.so". Entries without a second slash are
				// ignored, and everything after that slash, deeper folders included, becomes the
				// file name.
				int num = text.IndexOf('/', 5);
				if (num != -1)
				{
					string abiName = text.Substring(4, num - 4).Trim(new char[]
					{
						'/'
					});
					string fileName = text.Substring(num + 1);
					ApkInspector.AbiInfo value;
					// An ABI entry is created the first time it is seen, even if none of its files
					// turn out to be the debug server or a .so.
					if (!this.Abis.TryGetValue(abiName, out value))
					{
						Dictionary<string, ApkInspector.AbiInfo> dictionary = this.Abis;
						string key = abiName;
						ApkInspector.AbiInfo info = new ApkInspector.AbiInfo();
						info.Name = abiName;
						value = info;
						dictionary[key] = info;
					}
					// Both the fixed name and the configured alternate name count as the debug
					// server; other files that do not end in .so are ignored.
					if (fileName == "gdbserver" || (!string.IsNullOrEmpty(alternateGDBServerName) && fileName == alternateGDBServerName))
					{
						value.GdbServerFileName = fileName;
					}
					else if (fileName.EndsWith(".so"))
					{
						value.SharedLibraries.Add(fileName);
					}
				}
			}
		}
	}

	private void ReadManifest(string apkFile, string aaptPath)
	{
		ProcessRunner2 runner = new ProcessRunner2(aaptPath, string.Format("d xmltree \"{0}\" AndroidManifest.xml", apkFile), null, null, null, false);
		System.Collections.Generic.List<string> list = runner.ReadOutputLines(false, false);
		if (list == null)
		{
			throw new System.Exception("Failed to dump APK contents with AAPT");
		}
		if (runner.ExitCode != 0)
		{
			throw new System.Exception("Failed to dump APK contents with AAPT: " + string.Join("\n", list.ToArray()));
		}
		int num = 0;
		// Skips everything up to the first "N: " line, since the root element is expected on the
		// line right after it. If there is no such line, the index ends past the list and the
		// check below throws.
		while (num < list.Count && !list[num].StartsWith("N: "))
		{
			num++;
		}
		num++;
		if (num >= list.Count)
		{
			throw new System.Exception("Failed to parse AndroidManifest.xml - unexpected output");
		}
		ApkInspector.ManifestLine line = default(ApkInspector.ManifestLine);
		if (!this.TryParseLine(list[num], ref line))
		{
			throw new System.Exception("Unrecognizable manifest dump line :" + list[num]);
		}
		if (line.Kind != 'E')
		{
			throw new System.Exception("Expected 'E', found " + list[num]);
		}
		this.ManifestDocument = new System.Xml.XmlDocument();
		System.Xml.XmlElement xmlElement = this.ManifestDocument.CreateElement(line.Name);
		this.ManifestDocument.AppendChild(xmlElement);
		// The root's own indent is passed as the parent indent, so parsing stops at the first
		// later line indented no deeper than the root.
		this.ParseElement(xmlElement, list, ref num, ref line, line.Indent);
	}

	private void ParseElement(System.Xml.XmlElement element, System.Collections.Generic.List<string> lines, ref int index, ref ApkInspector.ManifestLine line, int parentIndent)
	{
		// Steps past the element's own line before reading its attributes and children.
		index++;
		while (index < lines.Count)
		{
			if (this.TryParseLine(lines[index], ref line))
			{
				// A line at or above the parent's depth belongs to an ancestor; stepping back lets
				// the caller's index++ read it again.
				if (line.Indent <= parentIndent)
				{
					index--;
					return;
				}
				if (line.Kind == 'A')
				{
					System.Xml.XmlAttribute attribute = element.OwnerDocument.CreateAttribute(line.Name);
					if (line.Value != null)
					{
						// Values whose type field parsed as 0x12 (18) are written as "false" when
						// zero and "true" otherwise; every other value uses its string form.
						// Attributes whose value could not be parsed are never added.
						if (line.ResourceId == 18u && line.Value is uint)
						{
							attribute.Value = ((uint)line.Value == 0u) ? "false" : "true";
						}
						else
						{
							attribute.Value = line.Value.ToString();
						}
						element.Attributes.Append(attribute);
					}
				}
				else if (line.Kind == 'E')
				{
					System.Xml.XmlElement child = element.OwnerDocument.CreateElement(line.Name);
					// The child consumes its own subtree and leaves index on its last line, so the
					// index++ below moves on to the next sibling or ancestor line.
					this.ParseElement(child, lines, ref index, ref line, line.Indent);
					element.AppendChild(child);
				}
			}
			index++;
		}
	}

	private bool TryParseLine(string text, ref ApkInspector.ManifestLine line)
	{
		Match match = this.lineRegex.Match(text);
		if (!match.Success)
		{
			return false;
		}
		// Example: "    A: android:versionCode(0x0101021b)=(type 0x10)0x1" gives indent 4, kind
		// 'A', name "android:versionCode" (cut at '(') and value text "(type 0x10)0x1", which
		// valueRegex turns into ResourceId 16 and Value 1u.
		line.Indent = match.Groups[1].Length;
		line.Kind = match.Groups[2].ToString()[0];
		string name = match.Groups[3].ToString();
		string value = null;
		// The split is at the first '=' anywhere in the line. For "E: manifest (line=2)" the value
		// text becomes "2)", which matches neither form and stays null, while the name is cut at
		// the space to "manifest".
		int num = name.IndexOf('=');
		if (num != -1)
		{
			value = name.Substring(num + 1);
			name = name.Substring(0, num);
		}
		num = name.IndexOfAny(new char[]
		{
			' ',
			'('
		});
		if (num != -1)
		{
			name = name.Substring(0, num);
		}
		line.Name = name;
		// These fields are reset because the same struct is reused for every line.
		line.ResourceId = 0u;
		line.Value = null;
		if (value != null)
		{
			if (value[0] == '"')
			{
				num = value.IndexOf('"', 1);
				if (num != -1)
				{
					try
					{
						// Only the text up to the next quote is kept, with escapes resolved; if
						// unescaping fails, Value stays null.
						line.Value = Regex.Unescape(value.Substring(1, num - 1));
					}
					catch
					{
					}
				}
			}
			else if ((match = this.valueRegex.Match(value)).Success)
			{
				// Both groups are hex digits without a prefix; a failed parse leaves zero.
				uint.TryParse(match.Groups[1].ToString(), NumberStyles.AllowHexSpecifier, null, out line.ResourceId);
				uint parsedValue;
				uint.TryParse(match.Groups[2].ToString(), NumberStyles.AllowHexSpecifier, null, out parsedValue);
				line.Value = parsedValue;
			}
		}
		return true;
	}

	public System.Collections.Generic.Dictionary<string, ApkInspector.AbiInfo> Abis = new System.Collections.Generic.Dictionary<string, ApkInspector.AbiInfo>();

	public System.Xml.XmlDocument ManifestDocument;

	private Regex lineRegex = new Regex("^( +)([A-Z]): (.*)$");

	private Regex valueRegex = new Regex("\\(type 0x([0-9a-f]+)\\)0x([0-9a-f]+)");

	public class AbiInfo
	{
		public string Name;

		public string GdbServerFileName;

		public List<string> SharedLibraries = new List<string>();
	}

	/// <summary>
	/// Holds one parsed dump line: Kind is the letter before the colon, and Indent is the number of
	/// leading spaces.
	/// </summary>
	private struct ManifestLine
	{
		public int Indent;

		public char Kind;

		public string Name;

		public uint ResourceId;

		public object Value;
	}
}
