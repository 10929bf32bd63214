using ZalmeZa.Documents;

/// <summary>
/// A part of the code that an AI step sends and may change (AIEngine.CreateEditTargets): the file,
/// and the sink that handles the AI's reply for its snippets itself (null: the session merges the
/// reply into the file with the request's merging strategy).
/// </summary>
public class EditTarget
{
	public readonly DocumentPath Path;
	public readonly IEventSink EventSink;

	public EditTarget(DocumentPath path, IEventSink eventSink)
	{
		Path = path;
		EventSink = eventSink;
	}
}
