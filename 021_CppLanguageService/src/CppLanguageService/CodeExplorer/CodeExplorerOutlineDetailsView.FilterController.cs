using Dravidor.GUI.Portable.Converters;

namespace CppLanguageService.CodeExplorer
{
	partial class CodeExplorerOutlineDetailsView
	{
		private partial class FilterController
		{
			/// <summary>
			/// The details pane's filters: the text filter with the symbol database's suggestions, and the
			/// drop-down filters of relation kinds (Relations mode) and symbol kinds (List mode), both kept
			/// in the database's per-file filter set; changing a drop-down filter rebuilds the pane.
			/// </summary>
			public FilterController(LinearTreePresenterWithEvents tree, CodeExplorerOutlineDetailsView view, GlobalSymbolPersistence symbolDatabase) : base(symbolDatabase.SuggestionManager)
			{
				this.tree = tree;
				this.view = view;
				symbolFilters = new SymbolFilterCollection(symbolDatabase.LocalFilterSet);
				kindFilters = new KindFilterCollection(symbolDatabase.LocalFilterSet, true);
				symbolFilters.Changed += (s, e) => view.RebuildNodes();
				kindFilters.Changed += (s, e) => view.RebuildNodes();
			}
		}
	}
}
