/*
 * Declares a disposable navigation bar. It takes a scope list with a view configuration and is
 * told the active scope and leaf by index. It reports user selection changes through two events.
 */
using System;
using System.Collections.Generic;

namespace GalleRio.GUI
{
	public interface IBaseNavigationBar : IDisposable
	{
		void SetScopeList(IEnumerable<IScopeItem> scopes, IViewConfiguration cfg);
		void UpdateActiveScope(int scope, int leaf);

		event ScopeChangedEventHandler SelectedScopeChanged;
		event LeafChangedEventHandler SelectedLeafChanged;
	}
}
