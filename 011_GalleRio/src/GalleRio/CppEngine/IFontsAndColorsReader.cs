/*
 * Reads IDE fonts and colors into the settings structs for code, the memory view, the output
 * window and completion lists. It also looks up single themed colors, or a pair of highlight
 * colors through out parameters with a bool result.
 */
using System;
using ColorName = System.String;
using VSColorCategoryGUID = System.Guid;
using System.Drawing;

namespace GalleRio.CppEngine
{
  public interface IFontsAndColorsReader
  {
    CodeVisualSettings GetCodeVisualSettings();
    MemoryVisualSettings GetMemoryVisualSettings();
    OutputWindowVisualSettings GetOutputWindowVisualSettings();

    CodeCompletionVisualSettings GetCompletionVisualSettings();

    Color GetThemedColor(Guid guid, ColorName name, bool background);

    bool GetSymbolResultHighlightColors(GalleRio.IntelliSense.HighlightBrushType type, out Color backColor, out Color foreColor);
  }
}
