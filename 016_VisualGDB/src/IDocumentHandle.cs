/// <summary>
/// A handle on an open document (DocumentTracker.OpenDocument2.AsDocumentHandle) that hands back
/// the document it stands for.
/// </summary>
public interface IDocumentHandle
{
	DocumentBase Document { get; }
}
