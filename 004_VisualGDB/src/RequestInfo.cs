using ZalmeZa.Documents;

/// <summary>
/// Where an AI request was made (IDocumentHost.Options): the document it was made in, whose
/// tab is the session's primary file and whose error sets the prompt offers.
/// </summary>
public class RequestInfo
{
	public DocumentPath Path;
}
