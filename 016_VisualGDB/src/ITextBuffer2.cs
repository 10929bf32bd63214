using ZalmeZa.Editor.Coordinates;

public interface ITextBuffer2
{
    object Content { get; }

    string GetText();

    int LineCount { get; }

    int GetLineLength(int line);

    string GetRangeText(SourceRange range);
}
