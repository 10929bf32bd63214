using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Edits the values of a configuration header of the project's SDK (the file a
/// ConfigurationFileTemplate names): Values holds each '#define NAME VALUE' of the file; Save writes
/// the changed values back in place and adds the new names before the file's closing #endif (its
/// include guard), or at its end.
/// </summary>
internal class ConfigurationHeaderEditor
{
	static readonly Regex DefineLine = new Regex(@"^(\s*#\s*define\s+)([A-Za-z_][A-Za-z0-9_]*)(?:[ \t]+(.*?))?\s*$");

	readonly string _File;
	readonly List<string> _Lines;
	readonly Dictionary<string, string> _OriginalValues = new Dictionary<string, string>();

	public readonly ConfigurationFileTemplate Template;
	public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

	public ConfigurationHeaderEditor(string file, ConfigurationFileTemplate template)
	{
		_File = file;
		Template = template;
		_Lines = File.ReadAllLines(file).ToList();
		foreach (var line in _Lines)
		{
			var m = DefineLine.Match(line);
			if (m.Success)
				_OriginalValues[m.Groups[2].Value] = Values[m.Groups[2].Value] = m.Groups[3].Value;
		}
	}

	public void Save()
	{
		var pending = new Dictionary<string, string>(Values);
		for (int i = 0; i < _Lines.Count; i++)
		{
			var m = DefineLine.Match(_Lines[i]);
			if (!m.Success || !pending.TryGetValue(m.Groups[2].Value, out var value))
				continue;
			pending.Remove(m.Groups[2].Value);
			if (value != m.Groups[3].Value)
				_Lines[i] = m.Groups[1].Value + m.Groups[2].Value + (string.IsNullOrEmpty(value) ? "" : " " + value);
		}

		var added = pending.Where(kv => !_OriginalValues.ContainsKey(kv.Key)).Select(kv => "#define " + kv.Key + (string.IsNullOrEmpty(kv.Value) ? "" : " " + kv.Value)).ToList();
		if (added.Count > 0)
		{
			int guardEnd = _Lines.FindLastIndex(l => l.TrimStart().StartsWith("#endif", StringComparison.Ordinal));
			_Lines.InsertRange(guardEnd >= 0 ? guardEnd : _Lines.Count, added);
		}
		File.WriteAllLines(_File, _Lines);
	}
}
