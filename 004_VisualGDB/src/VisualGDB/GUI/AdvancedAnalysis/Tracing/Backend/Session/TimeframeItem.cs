namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// A timeframe of a trace that the annotations can be limited to.
	/// </summary>
	public class TimeframeItem
	{
	}
}
