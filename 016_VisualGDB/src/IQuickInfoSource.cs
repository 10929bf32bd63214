using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The quick-info result of a parse: the text of the tip and the range it describes (a default
/// pair when there is none).
/// </summary>
public interface IQuickInfoSource
{
    KeyValuePair<string, SourceRange> GetQuickInfo(IPositionProvider positions);
}
