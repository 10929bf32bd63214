using System.Windows;

/// <summary>
/// Makes the element of an adornment each time the editor shows it, and takes it back when the
/// editor drops it.
/// </summary>
public interface IAdornmentElementFactory
{
	UIElement CreateElement();

	void ReleaseElement(FrameworkElement element);
}
