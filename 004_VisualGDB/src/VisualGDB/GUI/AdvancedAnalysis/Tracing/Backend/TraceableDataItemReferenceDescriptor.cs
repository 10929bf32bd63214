namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	/// <summary>
	/// A reference that a data item view can take, as offered to the user.
	/// </summary>
	public class TraceableDataItemReferenceDescriptor
	{
	}
}
