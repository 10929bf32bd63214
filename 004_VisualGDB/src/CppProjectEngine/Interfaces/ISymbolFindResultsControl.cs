/*
 * Results view for symbol searches. It shows and hides progress, resets its content and adds nodes
 * for single-entity references. It raises events for cancellation, unrouted double clicks and
 * filter text changes.
 */
using System;
using CppProjectEngine.CodeExplorer;
using MeldeTia.Trees.Presentable;
using ZalmeZa.Editor.Coordinates;

namespace CppProjectEngine.Interfaces
{
	public interface ISymbolFindResultsControl : ISymbolReferenceFormatter
	{
		void HideProgressGUI();
		void AddSingleEntityRefs(ISymbolFindResultsNode rootNode);
		void ResetContent();
		void DisplayProgress(string globalCacheMessage, double mappedProgress, string progressText, string mostImpactfulInvalidatedInput);
		event EventHandler Cancel;
		event EventHandler UnroutedDoubleClick;
		event Action<string> FilterChanged;
	}
}
