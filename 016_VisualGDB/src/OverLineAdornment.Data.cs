using System;
using System.Windows;

/// <summary>
/// One annotation shown above a source line (OverLineSpaceAgent places it): the element over the
/// line, how it is sized, the details shown behind the line's text, and the handler told when the
/// editor drops an element (true for the element over the line, false for the details).
/// (OverLineAdornment.cs holds the tagger and space agent that show it.)
/// </summary>
public class OverLineAdornment
{
	public FrameworkElement Element;

	/// <summary>
	/// The element takes the whole width of the view instead of the width of the line's text.
	/// </summary>
	public bool AdjustWidthToViewport;

	/// <summary>
	/// The element takes the line's full height, the space reserved above it included.
	/// </summary>
	public bool AdjustLineHeight;

	public FrameworkElement BehindTextDetails;

	public Action<FrameworkElement, bool> ElementRemoved;
}
