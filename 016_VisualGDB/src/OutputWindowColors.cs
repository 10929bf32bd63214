using System.Windows.Media;

/// <summary>
/// The look of the IDE's output window as its font and colour settings give it
/// (VisualStudioColorProvider.GetOutputWindowColors): the font size, the plain-text brush and the
/// typeface; all empty when the settings cannot be read.
/// </summary>
public struct OutputWindowColors
{
	public double FontSize;
	public Brush TextBrush;
	public Typeface Typeface;
}
