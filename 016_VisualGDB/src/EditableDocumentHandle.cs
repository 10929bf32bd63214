using ZalmeZa.Documents;

/// <summary>
/// A document that the package's EditableFileStore opened for a project: its path, the open
/// document, and whether a registered project still claims it.
/// </summary>
internal class EditableDocumentHandle : IDocumentHandle
{
	public readonly DocumentPath Path;

	public DocumentBase Document { get; }

	public bool IsClaimed { get; internal set; }

	public EditableDocumentHandle(DocumentPath path, DocumentBase document, bool isClaimed)
	{
		Path = path;
		Document = document;
		IsClaimed = isClaimed;
	}

	public override string ToString() => Path.ToString();
}
