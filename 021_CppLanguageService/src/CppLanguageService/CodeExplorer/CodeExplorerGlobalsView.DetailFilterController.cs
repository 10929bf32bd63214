using CppProjectEngine.CodeExplorer;
using Dravidor.GUI.Portable.Converters;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;

namespace CppLanguageService.CodeExplorer
{
	partial class CodeExplorerGlobalsView
	{
		private partial class DetailFilterController
		{
			/// <summary>
			/// The globals details pane's filters: the text filter with the symbol database's suggestions,
			/// the drop-downs of relations and symbol kinds (kept in the database's global filter set), and
			/// the relation-type filters (readers, writers, allocations, instances, pointers) over each
			/// node's relations; any change re-applies the filters.
			/// </summary>
			public DetailFilterController(LinearTreePresenterWithEvents nodes, CodeExplorerGlobalsView owner, GlobalSymbolPersistence symbolDatabase) : base(symbolDatabase.SuggestionManager)
			{
				this.nodes = nodes;
				this.owner = owner;
				categories = new SymbolFilterCollection(symbolDatabase.GlobalFilterSet);
				tokenFilterSource = new KindFilterCollection(symbolDatabase.GlobalFilterSet, false);
				relationFilter = new NodeTypeFilter<SymbolDetailNode, CodeExplorerRelationType>(n => n.RelationMask);
				typeFilters = new CodeExplorerDetailTypeFilters
				{
					Readers = relationFilter.CreateFilter(CodeExplorerRelationType.Read),
					Writers = relationFilter.CreateFilter(CodeExplorerRelationType.Write),
					Allocators = relationFilter.CreateFilter(CodeExplorerRelationType.HeapAlloc),
					Deallocators = relationFilter.CreateFilter(CodeExplorerRelationType.HeapFree),
					StackInstances = relationFilter.CreateFilter(CodeExplorerRelationType.StackInstance),
					Instances = relationFilter.CreateFilter(CodeExplorerRelationType.Instance),
					Pointers = relationFilter.CreateFilter(CodeExplorerRelationType.Pointer),
					SmartPointers = relationFilter.CreateFilter(CodeExplorerRelationType.SmartPointer),
				};
				relationFilter.Changed += (s, e) => RebuildFilters();
				categories.Changed += (s, e) => RebuildFilters();
				tokenFilterSource.Changed += (s, e) => RebuildFilters();
			}
		}
	}
}
