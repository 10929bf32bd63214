/*
 * Keeps flags for each symbol keyed by a string ID. UpdateFlags adds or removes flags according to
 * its bool, and changes surface through an event; the selected node ID and global filters are also
 * kept.
 */
using System;

namespace CppProjectEngine.CodeExplorer
{
	public interface IGlobalSymbolPersistenceManager
	{
		GlobalSymbolFlags GetFlags(string symbolID);
		void UpdateFlags(string symbolID, GlobalSymbolFlags flags, bool add, object requestor = null);
		string SelectedNodeID { get;set;}
		event EventHandler<SymbolFlagsChangedArgs> SymbolFlagsChanged;
		IFilterPersistenceManager GlobalFilters { get;}
	}
}
