/*
 * Declares a results view for symbol searches. It receives filters and reference trees, can reset
 * its content, shows or hides progress, and reports cancel, unrouted double-clicks and filter text
 * changes as events.
 */
using System;

namespace GalleRio.IntelliSense
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface ISymbolFindResultsControl : ISymbolReferenceFormatter
	{
		void HideProgressGUI();
		SymbolFindFilters Filters { set; }
		void AddSingleEntityRefs(ISymbolFindResultsNode rootNode);
		void ResetContent();
		void DisplayProgress(string globalCacheMessage, double mappedProgress, string progressText, string mostImpactfulInvalidatedInput);

		event EventHandler Cancel;
		event EventHandler UnroutedDoubleClick;
		event Action<string> FilterChanged;
	}
}
