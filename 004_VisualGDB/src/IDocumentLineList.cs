using System;

/// <summary>
/// The lines of a document as its view reads them, with their change notifications: m, lines
/// changed in place; h, lines were replaced by others.
/// </summary>
internal interface IDocumentLineList : IItemCollection
{
	event EventHandler<LinesChangedEventArgs> m;

	event EventHandler<LinesReplacedEventArgs> h;
}
