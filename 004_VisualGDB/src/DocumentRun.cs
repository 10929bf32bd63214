using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One piece of text for a document: it replaces Range (SourceRange.EntireDocument: the whole
/// text) and is shown as Format says.
/// </summary>
public class DocumentRun
{
	public readonly SourceRange Range;
	public readonly string Text;
	public readonly ContentFormat Format;

	public DocumentRun(SourceRange range, string text, ContentFormat format)
	{
		Range = range;
		Text = text;
		Format = format;
	}

	/// <summary>
	/// A run that replaces the whole text of the document.
	/// </summary>
	public static DocumentRun FromText(string text, ContentFormat format) => new DocumentRun(SourceRange.EntireDocument, text, format);

	public override string ToString() => Range + " => \"" + Text + "\"";
}
