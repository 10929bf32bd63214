/*
 * Observable controller for adding new tracepoints: it exposes a filterable tracepoint list,
 * category and module filters, a favorites-only toggle and the selected node. It takes lists of
 * checked and selected items and reports whether the change can be committed and with what
 * message.
 */
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.Portable.Filters;
using System.Collections.Generic;
using System.ComponentModel;
using Dravidor.GUI.WPF.FilesAndLists;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface INewTracepointController : INotifyPropertyChanged
	{
		IFilterableLinearCollection<INewTracepointNode> Tracepoints { get; }
		void CheckItems(System.Collections.IList selectedItems);
		void OnSelectedNodesChanged(System.Collections.IList selectedItems);
		string CommitMessage { get; }
		bool CanCommit { get; }
		bool ShowFavoritesOnly { get; set; }
		ICategoryBasedFilterCollection CategoryFilters { get; }
		ICategoryBasedFilterCollection ModuleFilters { get; }
		INewTracepointNode SelectedNode { get; set; }
    }
}
