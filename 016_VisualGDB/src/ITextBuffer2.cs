using ZalmeZa.Editor.Coordinates;

public interface ITextBuffer2
{
    object Content { get; }

    string GetText();

    int LineCount { get; }

    int GetLineLength(int line);

    string GetRangeText(SourceRange range);

    /// <summary>
    /// The full path of the document that the buffer holds (the C/C++ tokenizer's request names its file by it).
    /// </summary>
    string GetDocumentPath();
}
