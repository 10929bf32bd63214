using System.Collections.Generic;
using System.Linq;
using CppEngine;
using CppProjectEngine.Interfaces;

namespace CppProjectEngine.Settings
{
	/// <summary>
	/// Turns a project's compiler flags into the ones the code-sense engine gets: only the flags that
	/// the engine's tuning data names as relevant (with their arguments) are kept, and language
	/// standards it substitutes are replaced. The last C and C++ defaults prepared stand for files
	/// without flags of their own.
	/// </summary>
	public class CompilerFlagFactory
	{
		CFLAGSFilters _Filter;
		CompilerFlagChunkForCodeSense _CFlags;
		CompilerFlagChunkForCodeSense _CXXFlags;

		public CompilerFlagFactory(PathUtilities2 host)
		{
		}

		/// <summary>
		/// The filter of the engine's tuning data; it is read once and kept until Reset.
		/// </summary>
		public CFLAGSFilters CreateFilter()
		{
			if (_Filter == null)
			{
				var tuningInfo = ClangEngineTuningInfo.Load(null);
				_Filter = new CFLAGSFilters(tuningInfo.RelevantCFLAGS, tuningInfo.RelevantCFLAGSWithArg, tuningInfo.RelevantCFLAGPrefixes, tuningInfo.LanguageStandardSubstitutions, tuningInfo);
			}
			return _Filter;
		}

		public void Reset()
		{
			_Filter = null;
		}

		/// <summary>
		/// Prepares the default flags of C (isC) or C++ files and keeps them as the defaults for
		/// PrepareArguments. Null stays null.
		/// </summary>
		public CompilerFlagChunkForCodeSense Prepare(CompilerFlagChunkForCodeSense flags, bool isC, CFLAGSFilters filter)
		{
			CompilerFlagChunkForCodeSense result = flags == null ? null : new CompilerFlagChunkForCodeSense(Filter(flags.Flags, filter ?? CreateFilter()));
			if (isC)
				_CFlags = result;
			else
				_CXXFlags = result;
			return result;
		}

		/// <summary>
		/// A file's own flags, each set filtered; without them, the prepared C or C++ defaults.
		/// </summary>
		public CompilerFlagsForCodeSense PrepareArguments(CompilerFlagsForCodeSense flags, bool isC, CFLAGSFilters filter)
		{
			if (flags == null)
			{
				CompilerFlagChunkForCodeSense defaults = isC ? _CFlags : _CXXFlags;
				return defaults == null ? null : new CompilerFlagsForCodeSense(defaults);
			}

			filter = filter ?? CreateFilter();
			return new CompilerFlagsForCodeSense(flags.Sets.Select(s => new CompilerFlagChunkForCodeSense(Filter(s?.Flags, filter))).ToArray());
		}

		static IEnumerable<string> Filter(string[] flags, CFLAGSFilters filter)
		{
			if (flags == null)
				yield break;

			for (int i = 0; i < flags.Length; i++)
			{
				bool hasArg;
				if (filter.ShouldSkipFlag(flags[i], out hasArg))
					continue;

				yield return SubstituteStandard(flags[i], filter.LanguageStandardSubstitutions);
				if (hasArg && i + 1 < flags.Length)
					yield return flags[++i];
			}
		}

		/// <summary>
		/// "-std=gnu++1z" with the rule 1z => 17 becomes "-std=gnu++17".
		/// </summary>
		static string SubstituteStandard(string flag, LanguageStandardSubstitutionRule[] rules)
		{
			if (rules == null || !flag.StartsWith("-std="))
				return flag;
			foreach (var rule in rules)
				if (!string.IsNullOrEmpty(rule.OldStandardYear) && flag.EndsWith(rule.OldStandardYear))
					return flag.Substring(0, flag.Length - rule.OldStandardYear.Length) + rule.NewStandardYear;
			return flag;
		}
	}
}
