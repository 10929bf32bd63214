using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Where an AI request was made (IDocumentHost.Options): the document it was made in, whose
/// tab is the session's primary file and whose error sets the prompt offers, and the place in it
/// (part 016's ActiveDocumentContext gives the caret's or the outline node's).
/// </summary>
public class RequestInfo
{
	public DocumentPath Path;
	public SourceCoordinates Coordinates;

	public RequestInfo(DocumentPath path, SourceCoordinates coordinates)
	{
		Path = path;
		Coordinates = coordinates;
	}
}
