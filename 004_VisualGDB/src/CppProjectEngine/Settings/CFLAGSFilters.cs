/*
 * Decides which compiler flags to keep: flags listed exactly, each noting whether it takes an
 * argument, plus flags matched by prefix. ShouldSkipFlag returns false for kept flags and reports
 * hasArg for them.
 */
using System.Collections.Generic;

namespace CppProjectEngine.Settings
{
	public class CFLAGSFilters
	{
		public readonly Dictionary<string, bool> IncludedFlags = new Dictionary<string, bool>();	//true = takes an argument
		public readonly List<string> IncludedPrefixes = new List<string>();
		public readonly CppEngine.LanguageStandardSubstitutionRule[] LanguageStandardSubstitutions;
		public readonly object CacheHint;

		public CFLAGSFilters(string[] cflags, string[] cflagsWithArg, string[] prefixes, CppEngine.LanguageStandardSubstitutionRule[] substitutions = null, object cacheHint = null)
		{
			if (cflags != null)
				foreach (var c in cflags)
					IncludedFlags[c] = false;
			// A flag in both arrays ends up marked as taking an argument, because this loop runs
			// second.
			if (cflagsWithArg != null)
				foreach (var fa in cflagsWithArg)
					IncludedFlags[fa] = true;
			if (prefixes != null)
				foreach (var p in prefixes)
					IncludedPrefixes.Add(p);
			// "-Xanalyzer" is always kept as taking an argument, overriding any earlier entry.
			IncludedFlags["-Xanalyzer"] = true;
			LanguageStandardSubstitutions = substitutions;
			CacheHint = cacheHint;
		}

		public bool ShouldSkipFlag(string flg, out bool hasArg)
		{
			// One layer of quoting is removed for the lookup only: "\"-Wall\"" becomes -Wall (Trim
			// drops every leading and trailing quote), and the escaped form \"-O2\" becomes -O2.
			if (flg.Length > 2 && flg[0] == '"')
				flg = flg.Trim(new[] { '"' });
			else if (flg.Length > 4 && flg[0] == '\\' && flg[1] == '"' && flg.EndsWith("\""))
				flg = flg.Substring(2, flg.Length - 4);

			if (IncludedFlags.TryGetValue(flg, out hasArg))
				return false;

			// Prefix matches are kept but never report an argument.
			foreach (var p in IncludedPrefixes)
				if (flg.StartsWith(p))
				{
					hasArg = false;
					return false;
				}

			// Unlisted flags are skipped; hasArg is false from the failed lookup.
			return true;
		}
	}
}
