namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// A time unit whose raw values are shown as they are, with the unit's suffix: raw ticks
	/// counted as CPU cycles, or raw values already in microseconds.
	/// </summary>
	public class StandardTimeUnit : IRealTimeTimeUnit
	{
		public static readonly StandardTimeUnit Cycles = new StandardTimeUnit("Cycles", "cycles");
		public static readonly StandardTimeUnit Microseconds = new StandardTimeUnit("Microseconds", "us");

		readonly string _Suffix;

		StandardTimeUnit(string name, string suffix)
		{
			SelectableName = name;
			_Suffix = suffix;
		}

		public string SelectableName { get; }

		/// <summary>
		/// Groups the digits, e.g. 1234567 cycles gives "1,234,567 cycles" in an English culture.
		/// </summary>
		public string FormatValue(long rawValue) => rawValue.ToString("N0") + " " + _Suffix;

		public override string ToString() => SelectableName;
	}
}
