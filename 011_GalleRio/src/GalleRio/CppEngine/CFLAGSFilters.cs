#region // using directives

using System;
using System.Collections.Generic;

#endregion


namespace GalleRio.CppEngine
{
	/// <summary>
	/// Filters compiler flags reported by third party build systems, keeping only the explicitly allowed flags and prefixes.
	/// </summary>
    public class CFLAGSFilters
	{
        #region Attributes
        public readonly object CacheHint;
        #endregion

        #region ctor
        /// <summary>
		/// Constructs a single CFLAGS flag filter.
		/// </summary>
		public CFLAGSFilters(string[] cflags, string[] cflagsWithArg, string[] prefixes, LanguageStandardSubstitutionRule rule = default(LanguageStandardSubstitutionRule), object cacheHint = null)
		{
			// The value is false because these flags take no separate argument. A flag also listed
			// in cflagsWithArg is overwritten to true, since that loop runs later.
			if(cflags != null) foreach(var f in cflags) IncludedFlags[f] = false;
			if(cflagsWithArg != null) foreach(var f in cflagsWithArg) IncludedFlags[f] = true;
			if(prefixes != null) foreach(var f in prefixes) IncludedPrefixes.Add(f);
			// This is always allowed, with its following argument, whatever the caller passes.
			IncludedFlags["-Xanalyzer"] = true;			//this flag is used by static analyzers
			LanguageStandardSubstitution = rule;
			CacheHint = cacheHint;
		}

		/// <summary> List of flags allowed in configuration. True in case flag expects next item in flags string to be its argument. </summary>
		public readonly Dictionary<string, bool> IncludedFlags = new Dictionary<string, bool>();

		/// <summary> List of prefixes allowed in configuration. </summary>
		public readonly List<string> IncludedPrefixes = new List<string>();

        /// <summary> -std=XXX standard name substitution rule. </summary>
        public readonly LanguageStandardSubstitutionRule LanguageStandardSubstitution;

        /// <summary> Finds whether provided flag should be skipped, and determines whether it has an argument after itself. </summary>
		public bool ShouldSkipFlag(string flg, out bool hasArg)
		{
			// Quoted flags are unwrapped before lookup. For example, "\"-DX\"" becomes -DX, and
			// \"-O2\" (with a backslash before each quote) becomes -O2.
			if(flg.Length > 2 && flg[0]=='"') flg = flg.Trim('"');									//remove leading and trailing " characters
			else if(flg.Length > 4 && flg[0]=='\\' && flg[1]=='"' && flg.EndsWith("\"")) flg = flg.Substring(2, flg.Length - 4);	//remove leading and trailing \" characters

			// An exact match reports whether the next token is this flag's argument.
			if(IncludedFlags.TryGetValue(flg, out hasArg)) return false;		//found exact match, accept it

			// Prefix matches never consume a following argument. Matching is culture-sensitive and
			// case-sensitive, and it is checked in list order.
			foreach(string pref in IncludedPrefixes) if(flg.StartsWith(pref)) { hasArg = false; return false; }		//found an accepted prefix
			return true;
		}

        #endregion

        /// <summary> -std=XXX standard name substitution rule, including -std=gnu9x and -std=c9x </summary>
        public struct LanguageStandardSubstitutionRule { public string OldStandardYear, NewStandardYear; };

    }
}
