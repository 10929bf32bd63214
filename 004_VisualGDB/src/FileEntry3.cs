using System.Text.RegularExpressions;
using BSPEngine;

/// <summary>
/// A rule that selects files of a synchronized directory by their path relative to it: a
/// wildcard ("*.c", "src/*"), or with a '-' in front one that leaves the files it matches out.
/// </summary>
public struct FileEntry3
{
	public string Mask;

	public FileEntry3(string mask)
	{
		Mask = mask;
	}

	/// <summary>
	/// Whether the rules select the file. The first rule that matches decides (the source import
	/// page lists its exclusions before IncludeEverything); a file that no rule matches is selected
	/// only when there is no including rule (so no rules select everything, and exclusions alone
	/// leave out only what they match). Paths use '/' and the case of letters does not matter.
	/// </summary>
	public static bool IsSelected(FileEntry3[] rules, string relativePath)
	{
		if (rules == null || rules.Length == 0)
			return true;
		string path = relativePath.Replace('\\', '/');
		string name = path.Substring(path.LastIndexOf('/') + 1);
		bool? decision = null;
		bool anyInclusion = false;
		foreach (var rule in rules)
		{
			string mask = (rule.Mask ?? "").Trim();
			bool include = !mask.StartsWith("-");
			if (!include)
				mask = mask.Substring(1);
			if (mask == "")
				continue;
			anyInclusion |= include;
			Regex regex = WildcardHelper.WildcardToRegex(mask.Replace('\\', '/'), true);
			// A mask without '/' applies to the file name; one with '/' to the whole path.
			if (decision == null && regex.IsMatch(mask.Contains("/") ? path : name))
				decision = include;
		}
		return decision ?? !anyInclusion;
	}

	/// <summary>
	/// One rule for each mask; with exclude set, each rule leaves the files it matches out.
	/// </summary>
	public static FileEntry3[] CreateMasks(string[] masks, bool exclude)
	{
		var result = new FileEntry3[masks.Length];
		for (int i = 0; i < masks.Length; i++)
			result[i] = new FileEntry3(exclude ? "-" + masks[i] : masks[i]);
		return result;
	}

	/// <summary>
	/// The rule that selects every file; put after exclusions, it takes in all they leave.
	/// </summary>
	public static readonly FileEntry3 IncludeEverything = new FileEntry3("*");

	/// <summary>
	/// One rule as the user typed it (a leading '-' makes it an exclusion); with exclude set, it
	/// leaves the files it matches out, as CreateMasks does.
	/// </summary>
	public static FileEntry3 CreateManualExclusion(string mask, bool exclude) => new FileEntry3(exclude ? "-" + mask : mask);

	public override string ToString() => Mask;
}
