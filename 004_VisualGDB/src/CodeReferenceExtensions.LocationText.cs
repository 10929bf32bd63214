using MeldeTia.Text;
using ZalmeZa.Tools;

/// <summary>
/// The location text of a diagnostic's code reference (moved here out of CodeReference.ListView.cs).
/// </summary>
public static partial class CodeReferenceExtensions
{
  /// <summary>
  /// Returns the item text consisting of the location prefix followed either by the given text or by the highlighted source line.
  /// </summary>
  public static ColoredTextBlockCollection BuildLocationText(this DiagnosticLocation location, PathStyle pathStyle, string text = null)
  {
    ColoredTextBlock coloredTextBlock0 = default(ColoredTextBlock);
    string s = location.d.f;

    // A zero path style or an empty path leaves the prefix as the default block.
    if (s != null && pathStyle != 0 && !string.IsNullOrEmpty(s))
    {
      // Line and column are stored zero-based and shown one-based, e.g. Line 11, CharOffset 4
      // gives "(12, 5): ".
      coloredTextBlock0 = new ColoredTextBlock((pathStyle == PathStyle.FullPath ? s : NativePath.GetFileName(s)) + string.Format("({0}, {1}): ", (object) (location.c_2.Line + 1), (object) (location.c_2.CharOffset + 1)));
    }

    // Given text replaces the source line and carries no highlight.
    if (text != null)
      return new ColoredTextBlockCollection(typeof (CodeReferenceHighlightKind), coloredTextBlock0, new ColoredTextBlock(text));
    return SplitLineHighlight(location.g, coloredTextBlock0, GetHighlightKind(location.d.b));
  }
}
