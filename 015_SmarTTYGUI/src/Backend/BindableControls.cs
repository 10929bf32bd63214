/*
 * Wraps a terminal emulator control as a tab page. WinFormsHostWrapper is the WPF host for a
 * WinForms control and passes WPF keyboard focus on to its child. NormalTabContext combines the
 * terminal, that host, a text searcher, two WPF scroll bars and, for virtual terminals only, a
 * file explorer. Its constructor binds the scroll bars to the terminal and keeps Title in step
 * with the terminal model's title, raising PropertyChanged each time. On reconnect it opens a new
 * shell channel, stores it in the terminal's TerminalTag and attaches it through the
 * SessionWrapper, which also closes the tab.
 */
using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;
using System;
using VisualTTY;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Control = System.Windows.Controls.Control;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;


#pragma warning disable CS0067

namespace SmarTTY.GUI.Backend
{
    class WinFormsHostWrapper : System.Windows.Forms.Integration.WindowsFormsHost
    {
        /// <summary>
        /// When the host gains keyboard focus, focus moves to the hosted WinForms child so
        /// keystrokes reach it. Losing focus (NewValue false), or having no child, does nothing.
        /// </summary>
        protected override void OnIsKeyboardFocusedChanged(System.Windows.DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusedChanged(e);
            if (e.NewValue is bool && ((bool)e.NewValue) && Child != null)
                Child.Focus();
        }
    }

	public class NormalTabContext : ITabContext, IDisposable, System.ComponentModel.INotifyPropertyChanged, ICloseableElement
    {
		private SessionWrapper _Session;
		public readonly TerminalEmulatorControl Terminal;
		private string _Title;
		public TextSearcher Searcher { get; }
		public FileExplorer FileExplorer { get; }

        public NormalTabContext(SessionWrapper sessionWrapper, TerminalEmulatorControl term)
        {
			// Only a VirtualTerminalControl gets a FileExplorer, made visible according to the
			// session's VT settings. For any other terminal, FileExplorer stays null.
			if (term is VirtualTerminalControl)
				FileExplorer = new FileExplorer((VirtualTerminalControl)term) { IsVisible = sessionWrapper.VTSettings.ShowFileExplorer };
            _Session = sessionWrapper;
			Terminal = term;
			Control = new WinFormsHostWrapper() { Child = term };
			Searcher = new TextSearcher(term);
			Title = term.TerminalModel.FullTitle;

			// The scroll bars are created by property initializers, which run before this
			// constructor body, so both exist by the time they are bound here.
			term.SignalRefreshStatus(VerticalScrollBar, HorizontalScrollBar);
			// The handler keeps a reference to this context for as long as the terminal model
			// lives. Every title change goes through the Title setter, so bound UI is notified.
			term.TerminalModel.TitleChanged += (s, e) =>
			{
				Title = term.TerminalModel.FullTitle;
			};
		}

        public System.Windows.FrameworkElement Control
        {
            get; private set;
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
				if (Terminal is VirtualTerminalControl)
					return IconType.VirtualTerminal;
				else
					return IconType.Terminal;
            }
        }

		public EditorControl EditorControl
		{
			get
			{
				return Terminal;
			}
		}

		public System.Windows.FrameworkElement VerticalScrollBar { get; } = new WPFScrollBar() { Orientation = System.Windows.Controls.Orientation.Vertical };
		public System.Windows.FrameworkElement HorizontalScrollBar { get; } = new WPFScrollBar() { Orientation = System.Windows.Controls.Orientation.Horizontal };

        public string ToolTip
        {
            get
            {
				return Title;
            }
        }

        public void FocusMainControl()
        {
			Terminal?.Focus();
        }
		public void OnSessionInactiveChanged(bool isInactive)
		{
			Terminal.IsReadOnly = isInactive;
		}

        public void OnSessionReconnected(SSHSession session)
        {
			// Only a terminal whose Tag is a TerminalTag is reconnected. Any other terminal is
			// left read-only if an inactive notification set it so.
			var tag = Terminal.Tag as TerminalTag;
			if (tag != null)
			{
                var newChannel = session.CreateShellOrCommand(null, "xterm");
				newChannel.PtyAttachMode = PtyAttachMode.RequireAttach;
        		// The model is reset before the new channel is attached, so output from the new
        		// shell starts on a clean screen. Clearing IsReadOnly undoes
        		// OnSessionInactiveChanged(true).
        		Terminal.TerminalModel.Reset();
				tag.Channel = newChannel;
				Terminal.IsReadOnly = false;
				_Session.AttachChannelToControl(Terminal, newChannel, false);
			}
        }

        public void Dispose()
        {
			Terminal.Dispose();
        }

        public void Close()
        {
			// Removes the first page in the session that is this exact instance.
			_Session.CloseFirstMatchingPage(t => t == this, true);
        }

    }
}
