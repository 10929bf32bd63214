/// <summary>
/// The text of a file as an open editor holds it, and whether it differs from the file.
/// </summary>
public class OpenDocumentState
{
	public DocumentState State;
	public string[] Lines;
}
