using MeldeTia.Text;
using ZalmeZa.Tools;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

/// <summary>
/// Builds the colored list view text for code references.
/// </summary>
public static partial class CodeReferenceExtensions
{
  /// <summary>
  /// Determines how a reference should be highlighted, depending on whether it writes to the symbol and whether it refers to a macro.
  /// </summary>
  public static CodeReferenceHighlightKind GetHighlightKind(this AccessFlagSet flags)
  {
    bool isWrite;

    if (SymbolKindExtensions.IsReference(flags))
    {
      isWrite = SymbolKindExtensions.GetSemanticFlags(flags) == AccessMode.a;
    }
    else
    {
      isWrite = SymbolKindExtensions.GetReferenceFlags(flags) == AssignmentKind.h;
    }

    // The macro flag picks the family, and the write flag picks the variant within it.
    if (SymbolKindExtensions.HasFlag(flags, AccessFlagSet.d))
    {
      if (!isWrite)
        return CodeReferenceHighlightKind.Macro;
      return CodeReferenceHighlightKind.MacroWrite;
    }

    if (!isWrite)
      return CodeReferenceHighlightKind.Normal;
    return CodeReferenceHighlightKind.Write;
  }

  /// <summary>
  /// Constructs the text collection for an item, highlighting the referenced part of the source line.
  /// </summary>
  public static ColoredTextBlockCollection SplitLineHighlight(this SourceLine2 line, ColoredTextBlock prefix, CodeReferenceHighlightKind highlightKind)
  {
    if (string.IsNullOrEmpty(line.Text))
      return new ColoredTextBlockCollection(typeof (CodeReferenceHighlightKind), prefix);

    // An out-of-range offset or length becomes an empty highlight at 0, so the whole trimmed line
    // lands in the last block.
    if (line.Column < 0 || line.Column >= line.Text.Length || line.Column + line.Length > line.Text.Length)
    {
      line.Column = 0;
      line.Length = 0;
    }

    // Substring throws if the offset lies inside the leading whitespace (negative start) or the
    // highlight reaches into trimmed trailing whitespace. The catch then falls back to
    // unhighlighted text.
    try
    {
      string text = line.Text.Trim();
      // The line is trimmed before display, so the column is shifted left by the leading
      // whitespace. For example, with four leading spaces and offset 6, the highlight starts at 2
      // in the trimmed text.
      int start = line.Column - (line.Text.Length - line.Text.TrimStart().Length);

      return new ColoredTextBlockCollection(typeof (CodeReferenceHighlightKind), new ColoredTextBlock[]
      {
        prefix,
        new ColoredTextBlock(text.Substring(0, start)),
        new ColoredTextBlock(text.Substring(start, line.Length), (int) highlightKind),
        new ColoredTextBlock(text.Substring(start + line.Length))
      });
    }
    catch
    {
      return new ColoredTextBlockCollection(typeof (CodeReferenceHighlightKind), new string[]
      {
        prefix.Text + ": " + line.Text
      });
    }
  }
}
