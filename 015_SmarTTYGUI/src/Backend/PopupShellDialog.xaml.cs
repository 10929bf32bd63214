/*
 * A tab entry with no content of its own. Most members return null or do nothing, Icon defaults to
 * Add, and ToolTip and IsNewSessionShortcut can be set. ActivationHandler is a public callback
 * field that is never invoked in this class.
 */
using System;
using ManagedLibSSH2.Terminal;

namespace SmarTTY.GUI.Backend
{
    public class PseudoTabContext : ITabContext, IDisposable
    {
        public System.Windows.FrameworkElement Control { get; }
        public Action<ITabContext> ActivationHandler;

        public FileExplorer FileExplorer => null;

        public bool IsNewSessionShortcut { get; set; }

        public void FocusMainControl()
        {
        }

        public void OnSessionInactiveChanged(bool isInactive)
        {

        }

        public void OnSessionReconnected(ManagedLibSSH2.SSHSession session)
        {
        }

        public string Title => null;

        public string ToolTip { get; set; }

        public IconType Icon { get; set; } = IconType.Add;

        public EditorControl EditorControl => null;

        public TextSearcher Searcher => null;
		public System.Windows.FrameworkElement VerticalScrollBar => null;

		public System.Windows.FrameworkElement HorizontalScrollBar => null;

		public void Dispose()
        {
        }

    }
}
