using Dravidor.GUI.Portable.AdvancedEditor;

/// <summary>
/// A viewport that takes the scroll bar's steps itself (it scrolls by lines rather than pixels);
/// it sets Handled on the steps it took.
/// </summary>
public interface IAnchorable
{
	void HandleScrollBarFilter(ScrollBarActionEventArgs e);
}
