namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// The cost of real-time watch on the target, in ticks: the overhead of one check and of one
	/// report (each less the bare measurement cost; null until the target has reported them), and
	/// the application's total run time with the part of it that instrumentation took.
	/// </summary>
	public class RawOverheadReport
	{
		public ulong? CheckOverhead;
		public ulong? ReportingOverhead;
		public ulong TotalAppTime;
		public ulong TotalOverhead;
	}
}
