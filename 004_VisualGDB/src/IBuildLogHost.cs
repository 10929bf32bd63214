/// <summary>
/// The viewer that shows a log document (BuildLogDocument.Host) while it is visible: the document
/// asks it to redraw when its lines or highlights change, and to take the focus.
/// </summary>
public interface IBuildLogHost
{
	void Invalidate();

	void RequestFocus();
}
