/// <summary>
/// How the code sense treats an open document (IDocumentHandle2.Options).
/// </summary>
public class DocumentOptions
{
	/// <summary>
	/// The engine parses the editor's unsaved text instead of the file on disk.
	/// </summary>
	public bool TrackUnsavedContent;
}
