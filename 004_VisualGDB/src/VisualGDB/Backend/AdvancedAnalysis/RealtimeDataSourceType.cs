namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// One of the sources a real-time data provider can show, listed by name for selection.
	/// </summary>
	public class RealtimeDataSourceType
	{
		public string Name;

		public override string ToString() => Name;
	}
}
