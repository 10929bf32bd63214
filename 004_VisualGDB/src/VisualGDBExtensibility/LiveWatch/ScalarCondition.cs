namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A condition on a scalar live variable (the variable's breakpoint): its value compared with
	/// Value, a number as the user typed it; the formatter of the variable's type parses Value and
	/// compares (a formatter's Compare).
	/// </summary>
	public class ScalarCondition
	{
		public enum ComparisonKind
		{
			Equal,
			NotEqual,
			Less,
			LessOrEqual,
			Greater,
			GreaterOrEqual,
		}

		public ComparisonKind Comparison;
		public string Value;

		public override string ToString() => Comparison + " " + Value;
	}
}
