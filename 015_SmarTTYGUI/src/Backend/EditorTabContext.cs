/*
 * Turns a file editor into a tab page. The Editor sits in the focus-forwarding host and is bound
 * to two WPF scroll bars. The title is the file name, and the tooltip is the full path. Close asks
 * whether to save unsaved changes and keeps the tab open if the user cancels or the save fails.
 * Session inactivity and reconnects do not affect the editor, and FileExplorer is always null.
 */
using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;
using ManagedLibSSH2.Terminal.Editors;
using System;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Control = System.Windows.Controls.Control;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using static VisualGDBUtils;
using System.Windows.Forms;

namespace SmarTTY.GUI.Backend
{
	public class EditorTabContext : ITabContext, IDisposable, System.ComponentModel.INotifyPropertyChanged, ICloseableElement
    {
		private SessionWrapper _Session;
        public readonly global::ManagedLibSSH2.Terminal.Editors.Editor Editor;
        private string _Title;

		public System.Windows.FrameworkElement VerticalScrollBar { get; } = new WPFScrollBar() { Orientation = System.Windows.Controls.Orientation.Vertical };
        public System.Windows.FrameworkElement HorizontalScrollBar { get; } = new WPFScrollBar() { Orientation = System.Windows.Controls.Orientation.Horizontal };
		public readonly string FilePath;

        public EditorTabContext(SessionWrapper sessionWrapper, Editor editor, string filePath)
        {
            Editor = editor;
			_Session = sessionWrapper;
			Control = new WinFormsHostWrapper() { Child = editor };
			Searcher = new TextSearcher(editor);


			editor.SignalRefreshStatus(VerticalScrollBar, HorizontalScrollBar);
			// Title comes from filePath via UnixPath.GetFileName, while ToolTip returns the full
			// FilePath. The Title setter raises PropertyChanged, but no handler can be attached
			// yet during construction.
			Title = UnixPath.GetFileName(filePath);
			FilePath = filePath;
        }

        public System.Windows.FrameworkElement Control
        {
            get; private set;
        }

        public FileExplorer FileExplorer => null;

        public EditorControl EditorControl
        {
            get
            {
                return Editor;
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Title"));
            }
        }


        public IconType Icon
        {
            get
            {
                return IconType.Editor;
            }
        }

        public TextSearcher Searcher { get; }

        public string ToolTip
        {
            get
            {
                return FilePath;
            }
        }



        public void Close()
        {
            // An unmodified editor closes without asking. Cancel aborts. Yes saves and closes only
            // if Save returns true. No closes and discards the changes.
            if (Editor.IsModified)
            {
                var res = MessageBoxes.YesNoCancel("Save " + FilePath + "?");
                if (res == DialogResult.Cancel)
                    return;
                if (res == DialogResult.Yes)
                    if (Editor.Save() == false)
                        return;
            }
            _Session.CloseFirstMatchingPage(t => t == this, true);
        }

        public void Dispose()
        {
            Editor.Dispose();
        }

        public void FocusMainControl()
        {
            Editor?.Focus();
        }

        /// <summary>
        /// Unlike a terminal tab, the editor stays editable while the session is inactive.
        /// </summary>
        public void OnSessionInactiveChanged(bool isInactive)
        {
        }

        public void OnSessionReconnected(SSHSession session)
        {
        }

    }
}
