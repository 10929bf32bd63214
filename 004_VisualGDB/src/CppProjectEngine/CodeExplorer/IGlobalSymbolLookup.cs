/*
 * Defines a disposable, change-notifying model for browsing global symbols. A filter string and
 * global filters decide which items appear in DisplayedItems, while the scroll position, maximum
 * and viewport describe the visible window over them. Items are addressed by uint IDs, which
 * LookupEntryByName returns and which GetItemDefinitionLocation and GoToItem accept. Semantic
 * searches can be run and cancelled, and UpdateState returns a state value.
 */
using MeldeTia.Text;
using System;
using System.Collections.ObjectModel;
using ZalmeZa.Parsing.SemanticOutline;
using Dravidor.ObjectSystem.Keyboard;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;

namespace CppProjectEngine.CodeExplorer
{
	public interface IGlobalSymbolLookup : IDisposable, System.ComponentModel.INotifyPropertyChanged
	{
		Exception Exception{get;}
		string Filter { get; set; }
		bool IsReady { get; }
		ObservableCollection<IGlobalSymbolItem> DisplayedItems { get; }
		double ScrollBarPosition { get; set; }
		double ScrollBarMaximum { get; }
		double ScrollBarViewport { get; set; }
		IGlobalSymbolItem SelectedItem { get; set; }
		string FoundSymbolsLabel { get; }
		ICodeExplorerFilterCollection Filters { get; }
		CodeExplorerStatusMessage Status { get; }
		bool HierarchicalView { get; set; }
		IGlobalSymbolViewSettings ViewSettings { get; set; }

		void SetGlobalFilters(string[] filters);

		SemanticSearch.SemanticSearchMatch[] PerformSemanticSearch(SemanticSearchParameters parameters, params SymbolReference2[] requests);
		uint LookupEntryByName(string name);

		SourceLocations.SourceLocation GetItemDefinitionLocation(uint itemID);
		void GoToItem(uint itemID);
		void ExpandPathToFilterMatches();

		GlobalSymbolState UpdateState();

		bool SelectItemByFQN(string value);

		bool Canceled { get; }

		void Scroll(ScrollType type, int argument);

		bool PreviewKeyDown(KeyShortcut key);
		void CancelSemanticSearch();
	}
}
