using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One augmentation set of an editor view: what it attaches to lines (slots), the anchors it adds
/// to the document, and the lines it shows in place of others. Disposing it removes all of that.
/// </summary>
public interface PromptDocumentHandle : IDisposable
{
	void SetSlot(int line, LineElement2 element);

	void SetLineSlot(IInsertedLine line, LineElement2 element);

	void InsertElement(ISourceEditor document, SourceCoordinates position, ITrackedObject owner);

	/// <summary>
	/// Until the returned object is disposed, changes only mark the view for a rebuild.
	/// </summary>
	IDisposable Suspend(bool rebuild = true);

	void Track(IDisposable item);

	void SetActive(IStatusSink sink);

	void ApplyFlags(AugmentationChangeFlags flags);

	IDetachedDocumentCopy CreateDetachedCopy();

	void ReplaceLine(int viewLine, int copyLine);
}
