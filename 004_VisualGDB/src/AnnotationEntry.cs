using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// An anchor that a document keeps at a place in its text for an owner (ISourceEditor.ResolveSymbol):
/// the start (Primary) or end (Secondary) of a range, or a single point (None). Disposing it
/// removes it from the document.
/// </summary>
public class AnnotationEntry : IDisposable
{
	readonly DocumentRenderer _Document;

	public ITrackedObject Value { get; }

	public ItemKind EventType { get; }

	public SourceCoordinates Coordinates { get; internal set; }

	internal AnnotationEntry(DocumentRenderer document, SourceCoordinates coordinates, ItemKind kind, ITrackedObject value)
	{
		_Document = document;
		Coordinates = coordinates;
		EventType = kind;
		Value = value;
	}

	/// <summary>
	/// The line the anchor sits on; null when the document has no such line or the line carries no
	/// anchors.
	/// </summary>
	public EditorLine Line => _Document.GetLine(Coordinates.Line) as EditorLine;

	/// <summary>
	/// The anchor's place in the view's line; an invalid position when the line is not there.
	/// </summary>
	public CharPosition GetPosition()
	{
		return _Document.GetLine(Coordinates.Line)?.GetTokenAt(Coordinates.CharOffset, OffsetSide.End) ?? default(CharPosition);
	}

	public void Dispose()
	{
		_Document.RemoveAnnotation(this);
	}
}
