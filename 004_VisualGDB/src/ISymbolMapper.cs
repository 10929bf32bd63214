/*
 * Selects a modifier result for dragged items, then maps those items with modifiers.
 */
using System.Collections.Generic;

public interface ISymbolMapper
{
	ModifierKeys2 SelectSymbols(IEnumerable<DragItem> items);
	void MapSymbols(IEnumerable<DragItem> items, ModifierKeys2 modifiers);
}
