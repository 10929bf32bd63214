namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration
{
	/// <summary>
	/// An item (a traced variable or data item) shown in the tracepoint configurator.
	/// </summary>
	public abstract class ConfigurableTraceItemBase
	{
	}
}
