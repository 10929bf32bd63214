using System;

/// <summary>
/// Raised by a document's line list when lines changed in place: a holds the changed lines (null:
/// every line), b says whether their highlights changed too.
/// </summary>
internal class qz4 : EventArgs
{
	public readonly LineModel.CollectionItem[] a;

	public readonly bool b;

	public qz4(LineModel.CollectionItem[] lines, bool highlightsChanged)
	{
		a = lines;
		b = highlightsChanged;
	}
}
