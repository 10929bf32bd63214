/*
 * Contract for a global symbol entry that adds an icon, hierarchy info, expand toggling and a
 * favorite flag to highlightable, named items.
 */
using CppProjectEngine;
using VisualGDBExtensibility;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using System.Security.Cryptography;

namespace CppProjectEngine.CodeExplorer
{
	public interface IGlobalSymbolItem : IHighlightableItem, ILanguageEntityItem
	{
		GlobalSymbolIcon Icon { get; }
		HierarchicalNodeInfo Hierarchy { get; }
		void ToggleExpanded();
		bool IsFavorite { get; set; }
		bool CanFavorite { get; }
	}
}
