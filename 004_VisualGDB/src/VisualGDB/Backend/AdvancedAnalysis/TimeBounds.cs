namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// The first and last timestamps (raw ticks) a data source holds.
	/// </summary>
	public struct TimeBounds
	{
		public ulong Minimum;
		public ulong Maximum;

		public TimeBounds(ulong minimum, ulong maximum)
		{
			Minimum = minimum;
			Maximum = maximum;
		}
	}
}
