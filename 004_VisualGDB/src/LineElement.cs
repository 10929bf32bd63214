/// <summary>
/// Something that a line of an editor view shows: a piece of text or an inline control.
/// </summary>
public interface LineElement
{
	/// <summary>
	/// The presenter's data for this element; the view only keeps it for the presenter.
	/// </summary>
	IPresenterHolder ExtensionData { get; set; }

	/// <summary>
	/// The side of a boundary marker (IBoundaryMarker): a, the text after it; b, the text before it.
	/// </summary>
	public enum a
	{
		a,
		b,
	}
}
