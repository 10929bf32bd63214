/// <summary>
/// The editor of one open document as the language service sees it (the text view editor); the
/// source file extension is handed it with every editor event.
/// </summary>
public interface EditorSession
{
	/// <summary>
	/// The version of the buffer's text: it changes with every edit.
	/// </summary>
	int Version { get; }
}
