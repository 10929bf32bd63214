using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Raised by a document's line list when lines were replaced: the h lines d gave way to the lines
/// e; f tells where (the replaced text and where the new text ends). c: the new lines bring their
/// own highlights; j: the edit stayed inside one line.
/// </summary>
internal class qw4 : EventArgs
{
	public readonly LineModel.CollectionItem[] d;

	public readonly LineModel.CollectionItem[] e;

	public readonly int h;

	public readonly bool c;

	public readonly bool j;

	public readonly Edit f;

	public qw4(LineModel.CollectionItem[] oldLines, LineModel.CollectionItem[] newLines, Edit edit, bool withHighlights, bool withinLine)
	{
		d = oldLines;
		e = newLines;
		h = oldLines.Length;
		f = edit;
		c = withHighlights;
		j = withinLine;
	}

	/// <summary>
	/// e: the text that was replaced; j: where the text that replaced it ends.
	/// </summary>
	public struct Edit
	{
		public ReplacedText e;

		public SourceCoordinates j;

		public Edit(SourceRange replaced, SourceCoordinates newEnd)
		{
			e = new ReplacedText { d = replaced };
			j = newEnd;
		}
	}

	public struct ReplacedText
	{
		public SourceRange d;
	}
}
