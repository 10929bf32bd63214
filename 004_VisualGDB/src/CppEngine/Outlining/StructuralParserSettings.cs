using MeldeTia;

namespace CppEngine.Outlining
{
	/// <summary>
	/// MinLines is a threshold count of lines; Variants are alternative patterns for one rule.
	/// </summary>
	public struct CommentGroupingRule
	{
		public string ID;
		public string DisplayText;
		public int MinLines;
		public CommentVariant[] Variants;
	}

	public struct CommentVariant
	{
		public SerializableRegex Regex;
		public string NameFormat;
	}

	public struct StructuralParserSettings
	{
		/// <summary>
		/// Thresholds are counts of consecutive directives at which grouping applies.
		/// </summary>
		public int IncludeGroupingThreshold;
		public int DefineGroupingThreshold;
		public CommentGroupingRule[] CommentGroupingRules;
		public string[] TODOKeywords;
	}
}
