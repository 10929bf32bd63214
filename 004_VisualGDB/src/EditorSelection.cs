using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The selection of an editor document in text coordinates, read from the selection its view
/// holds: the selected range (invalid when nothing is selected) and the caret, the end of the
/// selection that was moved last.
/// </summary>
public class EditorSelection
{
	readonly Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer _Document;

	public EditorSelection(Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer document)
	{
		_Document = document;
	}

	/// <summary>
	/// The selected text from its first to its last character; invalid for an empty selection.
	/// </summary>
	public SourceRange Range
	{
		get
		{
			var selection = _Document.Selection;
			if (!selection.IsNonEmpty)
				return SourceRange.Invalid;
			var start = ToSourceCoordinates(selection.Start);
			var end = ToSourceCoordinates(selection.End);
			if (!start.IsValid || !end.IsValid)
				return SourceRange.Invalid;
			return start.CompareTo(end) <= 0 ? new SourceRange(start, end) : new SourceRange(end, start);
		}
	}

	/// <summary>
	/// Invalid while the view has no caret in a line of the document.
	/// </summary>
	public SourceCoordinates Caret => ToSourceCoordinates(_Document.Selection.End);

	static SourceCoordinates ToSourceCoordinates(CharPosition position)
	{
		if (!(position.Line is LineModel.CollectionItem line))
			return SourceCoordinates.Invalid;
		return new SourceCoordinates(line.LineNumber, ((position.Element as LineModel.ColumnNode)?.StartOffset ?? 0) + position.Offset);
	}
}
