using ZalmeZa.Debugging.Tracing;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// An index (a column) of a data view, as the view manager edits it.
	/// </summary>
	public interface TraceIndex2
	{
		TraceIndexViewMode Display { get; set; }
	}
}
