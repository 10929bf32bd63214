namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// A list of trace events attached to the navigator (such as the events matching a value).
	/// </summary>
	public abstract class EventListView
	{
		public abstract string Name { get; }
	}
}
