using ZalmeZa.Documents;

/// <summary>
/// A source document open in the IDE's editor, as the code sense sees it: the path it is open
/// under, its text, how the code sense treats it, and a way to make it redo its code-sense data.
/// </summary>
public interface IDocumentHandle2
{
	DocumentPath Path { get; }

	/// <summary>
	/// Null for a document with the default treatment.
	/// </summary>
	DocumentOptions Options { get; }

	/// <summary>
	/// The editor's current text; called on the main thread.
	/// </summary>
	string GetText();

	void Update(UpdateKinds kind);
}
