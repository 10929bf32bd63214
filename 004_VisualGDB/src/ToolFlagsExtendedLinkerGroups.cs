using System.Collections.Generic;
using System.Linq;
using BSPEngine;

/// <summary>
/// The tool flags of a make project's flags file, with what goes around the linked inputs:
/// START_GROUP and END_GROUP (e.g. -Wl,--start-group and -Wl,--end-group, so that the
/// libraries may name each other in any order).
/// </summary>
internal class ToolFlagsExtendedLinkerGroups : ToolFlags
{
	public string START_GROUP;
	public string END_GROUP;

	public string StartGroup => START_GROUP;
	public string EndGroup => END_GROUP;

	/// <summary>
	/// Where the flags name no LINKER_SCRIPT but pass one in LDFLAGS (-Tfile, -T file, -Wl,-Tfile),
	/// that script becomes the LinkerScript and leaves LDFLAGS, so that it is given to the linker
	/// once.
	/// </summary>
	public void MakeLinkerScriptExplicit()
	{
		if (!string.IsNullOrEmpty(LinkerScript) || string.IsNullOrEmpty(LDFLAGS))
			return;

		List<string> words = LDFLAGS.Split(' ').ToList();
		for (int i = 0; i < words.Count; i++)
		{
			string word = words[i];
			string prefix = word.StartsWith("-Wl,-T") ? "-Wl,-T" : (word.StartsWith("-T") ? "-T" : null);
			if (prefix == null)
				continue;

			string script = word.Substring(prefix.Length).TrimStart(',');
			int count = 1;
			if (script == "" && i + 1 < words.Count)
			{
				script = words[i + 1];
				count = 2;
			}
			if (script == "")
				continue;

			LinkerScript = script.Trim('"');
			words.RemoveRange(i, count);
			LDFLAGS = string.Join(" ", words);
			return;
		}
	}
}
