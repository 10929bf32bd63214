namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// The view that a graph sheet is shown in (the graph tool window's model). Series get it
	/// through ISessionHost.Initialize while the view is visible and null while it is hidden, and
	/// request the values they plot only while it is set.
	/// </summary>
	public interface GraphStyle
	{
	}
}
