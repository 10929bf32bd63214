using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One snippet of a file as it is quoted to the language model: the file's name and language and
/// the lines that are shown. <see cref="RelevantRange"/> is the part of the file that the lines
/// cover; null means the lines are the whole file.
/// </summary>
public class Document
{
    public string FileName;
    public string Language;
    public string[] Lines;
    public SourceRange? RelevantRange;

    /// <summary>
    /// The file and edit target that the snippet was made from; null for a snippet of the AI's
    /// reply.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public SnippetSource Source;

    /// <summary>
    /// The name that the snippet is sent under (its file's name), by which SnippetParser matches
    /// the reply's snippets to the sent ones.
    /// </summary>
    public string Key => FileName;
}
