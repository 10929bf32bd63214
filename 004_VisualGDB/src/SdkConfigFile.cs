using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// The sdkconfig file of an ESP-IDF project: one CONFIG_ value a line ("CONFIG_NAME=value", or
/// "# CONFIG_NAME is not set" for a disabled option). Names are given without the CONFIG_ prefix.
/// Changed values stay in memory until Regenerate writes the file.
/// </summary>
public class SdkConfigFile
{
	const string Prefix = "CONFIG_";
	const string NotSetPrefix = "# " + Prefix;
	const string NotSetSuffix = " is not set";

	public readonly string FilePath;
	readonly List<string> _Lines;

	public SdkConfigFile(string filePath)
	{
		FilePath = filePath;
		_Lines = new List<string>(File.Exists(filePath) ? File.ReadAllLines(filePath) : new string[0]);
	}

	public enum ValueKind
	{
		Bool,
		String,
		Int,
		Hex,
	}

	/// <summary>
	/// One value as the file spells it: "y"/"n" for a bool, the quoted text for a string.
	/// </summary>
	public class Value
	{
		public readonly string Text;
		public readonly ValueKind Kind;

		public Value(string text, ValueKind kind)
		{
			Text = text;
			Kind = kind;
		}

		public static Value FromBool(bool value) => new Value(value ? "y" : "n", ValueKind.Bool);

		public static Value FromString(string value) => new Value("\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"", ValueKind.String);

		public bool BoolValue => Kind == ValueKind.Bool && Text == "y";

		/// <summary>
		/// The unquoted text of a string value; the text as written for any other kind.
		/// </summary>
		public string GetString()
		{
			if (Kind != ValueKind.String || Text.Length < 2)
				return Text;
			StringBuilder result = new StringBuilder();
			for (int i = 1; i < Text.Length - 1; i++)
			{
				if (Text[i] == '\\' && i + 1 < Text.Length - 1)
					i++;
				result.Append(Text[i]);
			}
			return result.ToString();
		}

		/// <summary>
		/// Null for a value that is no number.
		/// </summary>
		public long? GetInteger()
		{
			long result;
			if (Kind == ValueKind.Hex && Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && long.TryParse(Text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out result))
				return result;
			if (Kind == ValueKind.Int && long.TryParse(Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result))
				return result;
			return null;
		}

		internal string ToLine(string name) => Kind == ValueKind.Bool && Text != "y" ? NotSetPrefix + name + NotSetSuffix : Prefix + name + "=" + Text;

		internal static Value Parse(string line, out string name)
		{
			name = null;
			line = line.Trim();
			if (line.StartsWith(NotSetPrefix) && line.EndsWith(NotSetSuffix))
			{
				name = line.Substring(NotSetPrefix.Length, line.Length - NotSetPrefix.Length - NotSetSuffix.Length);
				return FromBool(false);
			}

			int separator = line.IndexOf('=');
			if (!line.StartsWith(Prefix) || separator < 0)
				return null;
			name = line.Substring(Prefix.Length, separator - Prefix.Length);
			string text = line.Substring(separator + 1);
			if (text == "y" || text == "n")
				return FromBool(text == "y");
			if (text.StartsWith("\""))
				return new Value(text, ValueKind.String);
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				return new Value(text, ValueKind.Hex);
			return new Value(text, ValueKind.Int);
		}
	}

	int FindLine(string name)
	{
		for (int i = 0; i < _Lines.Count; i++)
		{
			if (Value.Parse(_Lines[i], out string lineName) != null && lineName == name)
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Null when the file does not name the option.
	/// </summary>
	public Value Find(string name)
	{
		int index = FindLine(name);
		return index < 0 ? null : Value.Parse(_Lines[index], out _);
	}

	/// <summary>
	/// Replaces the option's line, or appends one when the file does not name it yet.
	/// </summary>
	public void SetValue(string name, Value value)
	{
		int index = FindLine(name);
		if (index < 0)
			_Lines.Add(value.ToLine(name));
		else
			_Lines[index] = value.ToLine(name);
	}

	/// <summary>
	/// Writes the values back to the file, with the Unix line ends that menuconfig writes.
	/// </summary>
	public void Regenerate()
	{
		File.WriteAllText(FilePath, string.Join("\n", _Lines) + "\n");
	}
}
