namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// A tracepoint set on the target, with where it stands.
	/// </summary>
	public interface ILiveTracepointInfo
	{
		ITracepointInfo Location { get; }
	}
}
