/*
 * Enumerations choosing which event, data view and tracepoint list a tracing tool window shows.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	public enum RequestedEventIndex
	{
		None,
		First,
		Last,
		NearestExceptInjected,
		NearestIncludingInjected,
	}

	public enum TracepointDataView
	{
		EventData,
		Properties,
		Statistics,
	}

	public enum TracepointListView
	{
		Tracepoints,
		AllEvents,
		SelectedEvents,
	}
}
