using System;

/// <summary>
/// The lines of a document as its view reads them, with their change notifications: LinesChanged, lines
/// changed in place; LinesReplaced, lines were replaced by others.
/// </summary>
internal interface IDocumentLineList : IItemCollection
{
	event EventHandler<LinesChangedEventArgs> LinesChanged;

	event EventHandler<LinesReplacedEventArgs> LinesReplaced;
}
