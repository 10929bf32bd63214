using System.Windows.Forms;

/// <summary>
/// A list view for virtual mode (rows fetched on demand, such as the logcat lines), double-buffered
/// so that rows added many times a second do not flicker.
/// </summary>
public class VirtualListView : ListView
{
	public VirtualListView()
	{
		DoubleBuffered = true;
	}
}
