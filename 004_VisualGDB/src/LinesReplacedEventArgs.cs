using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Raised by a document's line list when lines were replaced: OldLines gave way to NewLines;
/// Change tells where (the replaced text and where the new text ends). HasHighlights: the new
/// lines bring their own highlights; WithinLine: the edit stayed inside one line.
/// </summary>
internal class LinesReplacedEventArgs : EventArgs
{
	public readonly LineModel.CollectionItem[] OldLines;

	public readonly LineModel.CollectionItem[] NewLines;

	public readonly int OldLineCount;

	public readonly bool HasHighlights;

	public readonly bool WithinLine;

	public readonly Edit Change;

	public LinesReplacedEventArgs(LineModel.CollectionItem[] oldLines, LineModel.CollectionItem[] newLines, Edit edit, bool withHighlights, bool withinLine)
	{
		OldLines = oldLines;
		NewLines = newLines;
		OldLineCount = oldLines.Length;
		Change = edit;
		HasHighlights = withHighlights;
		WithinLine = withinLine;
	}

	/// <summary>
	/// Replaced: the text that was replaced; NewEnd: where the text that replaced it ends.
	/// </summary>
	public struct Edit
	{
		public ReplacedText Replaced;

		public SourceCoordinates NewEnd;

		public Edit(SourceRange replaced, SourceCoordinates newEnd)
		{
			Replaced = new ReplacedText { Range = replaced };
			NewEnd = newEnd;
		}
	}

	public struct ReplacedText
	{
		public SourceRange Range;
	}
}
