/// <summary>
/// What an AI session's document host answers when it opens a document
/// (IDocumentHost.OpenDocument); the sessions do not read it.
/// </summary>
public class OpenResult
{
}
