using ZalmeZa.Documents;

/// <summary>
/// A part of the code that an AI step sends and may change (AIEngine.CreateEditTargets): the file,
/// and the sink that handles the AI's reply for its snippets itself (null: the session merges the
/// reply into the file with the request's merging strategy), the name that the file is quoted
/// under, whether the AI may change it, and the step that last changed it in the session.
/// </summary>
public class EditTarget
{
	public readonly DocumentPath Path;
	public readonly IEventSink EventSink;

	/// <summary>
	/// The name that the file's snippets are sent under (null: the file's name).
	/// </summary>
	public string Name;

	public bool IsWritable = true;

	/// <summary>
	/// The number of the session's step that last changed the file (0: unchanged).
	/// </summary>
	public int Generation;

	public EditTarget(DocumentPath path, IEventSink eventSink)
	{
		Path = path;
		EventSink = eventSink;
	}
}
