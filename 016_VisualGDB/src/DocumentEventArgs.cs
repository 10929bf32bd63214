using System;

/// <summary>
/// A notice from the document tracker about one open document (saved, activated; with its window
/// frame in WindowFrameNotification). Document is null where the IDE names a document that the
/// tracker does not follow.
/// </summary>
public class DocumentEventArgs : EventArgs
{
	public readonly DocumentBase Document;

	public DocumentEventArgs(DocumentBase document)
	{
		Document = document;
	}
}
