namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// The window in which the IDE shows a trace data view (ITracingGUIHost.DisplayDataView).
	/// </summary>
	public interface ITraceDataViewPresenter
	{
	}
}
