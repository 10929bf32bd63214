using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One diagnostic of a parse as the error list and the editor markers show it: its severity, the
/// range it marks, the file it was reported for and its message.
/// </summary>
public struct MemberInfo
{
    public ParseSeverity Severity;
    public SourceRange Range;
    public DocumentPath File;
    public string Text;
}
