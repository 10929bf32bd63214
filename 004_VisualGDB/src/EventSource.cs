using System.Collections.Generic;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// What the AI's reply means for the snippets of one edit target that handles replies itself
/// (its IEventSink, AIEditSession's reply processing): the target's snippets that the step sent,
/// the step, the snippets that the reply wrote, and the scopes of the request; the sink adds its
/// edits and scopes to the step's patch set.
/// </summary>
public class EventSource
{
	/// <summary>
	/// The target's snippets as the step sent them.
	/// </summary>
	public readonly Document[] SentDocuments;

	/// <summary>
	/// The index of the step whose reply this is.
	/// </summary>
	public readonly int Step;

	/// <summary>
	/// The snippets of the reply (of all files, not only the target's).
	/// </summary>
	public readonly IReadOnlyList<Document> UpdatedDocuments;

	/// <summary>
	/// The scopes that the request quoted.
	/// </summary>
	public readonly PersistentScope[] Scopes;

	public EventSource(Document[] sentDocuments, int step, IReadOnlyList<Document> updatedDocuments, PersistentScope[] scopes)
	{
		SentDocuments = sentDocuments ?? new Document[0];
		Step = step;
		UpdatedDocuments = updatedDocuments ?? new Document[0];
		Scopes = scopes ?? new PersistentScope[0];
	}
}
