namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	/// <summary>
	/// A reference from a data item view to another traced data item.
	/// </summary>
	public class TraceableDataItemReference
	{
	}
}
