using System;

/// <summary>
/// Raised by a document's line list when lines changed in place: Lines holds the changed lines
/// (null: every line), HighlightsChanged says whether their highlights changed too.
/// </summary>
internal class LinesChangedEventArgs : EventArgs
{
	public readonly LineModel.CollectionItem[] Lines;

	public readonly bool HighlightsChanged;

	public LinesChangedEventArgs(LineModel.CollectionItem[] lines, bool highlightsChanged)
	{
		Lines = lines;
		HighlightsChanged = highlightsChanged;
	}
}
