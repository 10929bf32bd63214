/*
 * Defines what every tab page gives the main window: the hosted control and its editor, title,
 * tooltip, icon, searcher, file explorer and scroll bars. It also defines hooks for focus, session
 * inactivity and reconnection. ICloseableElement adds Close, and IconType picks the tab's icon.
 */
using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;
using ManagedLibSSH2.Terminal.Editors;
using SmarTTY.GUI;
using System;

namespace SmarTTY.GUI.Backend
{
	public enum IconType
    {
		Terminal,
		VirtualTerminal,
		Add,
		New,
		Editor,
		Open,
		AddVirtual
    }

	public interface ICloseableElement
    {
		void Close();
    }

	/// <summary>
	/// Implementations may return null for the editor, searcher, file explorer and scroll bars;
	/// PseudoTabContext does this for all of them.
	/// </summary>
	public interface ITabContext : IDisposable
	{
		System.Windows.FrameworkElement Control { get; }
		EditorControl EditorControl { get; }
		string Title { get; }
		IconType Icon { get; }
		void FocusMainControl();
		void OnSessionInactiveChanged(bool isInactive);
		void OnSessionReconnected(SSHSession session);

		TextSearcher Searcher { get; }

		string ToolTip { get; }

		FileExplorer FileExplorer { get; }

		System.Windows.FrameworkElement VerticalScrollBar { get; }
		System.Windows.FrameworkElement HorizontalScrollBar { get; }

	}
}
