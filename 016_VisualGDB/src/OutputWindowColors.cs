using System.Windows.Media;

/// <summary>
/// The look of the IDE's output window as its font and colour settings give it
/// (VisualStudioColorProvider.GetOutputWindowColors): the font size (a), the plain-text brush (b)
/// and the typeface (c); all empty when the settings cannot be read.
/// </summary>
public struct OutputWindowColors
{
	public double a;
	public Brush b;
	public Typeface c;
}
