/*
 * Drives the main window of an SSH terminal client: it keeps an observable list of session
 * wrappers, tracks which one is active, and builds the terminal and editor controls that go into
 * their tabs. It wires each control's keyboard, mouse, resize and input events back to its own
 * handlers. The list starts with one placeholder entry whose Session is null, and real sessions
 * are inserted before the first such entry. ActiveSessionIndex, CloseSession and HideHeaders rely
 * on that boundary. Global settings loaded at construction are pushed into each control as it is
 * created and pushed again after the settings dialog is accepted. The nested
 * MenuCommandHandlersImpl runs menu and shortcut commands against whichever session is active at
 * call time, and ToolStripImpl polls on a timer to refresh the status bar and send keepalives.
 */
using ManagedLibSSH2.Settings;
using Microsoft.Win32;
using SmarTTY.GUI;
using SmarTTY.GUI.Backend;
using Dravidor;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Terminal;
using DravidorWindowsIntegration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VisualTTY;
using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;
using ManagedLibSSH2.Terminal.Editors;
using HeaderOrientation = ManagedLibSSH2.Settings.HeaderOrientation;
using Window = System.Windows.Window;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// Raises PropertyChanged for every bindable value. Computed values such as ActiveSession,
	/// HideHeaders and SaveCommandVisibility are notified by the members that change their inputs.
	/// </summary>
	public class MainWindowController : INotifyPropertyChanged
	{
		/// <summary>
		/// Entries whose Session is null are placeholder pages. AddSession inserts each real
		/// session at the first placeholder's index, so indexes below FirstPseudoPage hold real
		/// sessions.
		/// </summary>
		public ObservableCollection<SessionWrapper> AllSessions { get; } = new ObservableCollection<SessionWrapper>();
		readonly MainWindow _Window;
		public readonly PortableGUIService GUIService;
		public readonly Dispatcher Dispatcher;
		/// <summary>
		/// One worker is shared by every terminal created here. Resize notifications reach the
		/// shell channel through it, and Dispose disposes it.
		/// </summary>
		readonly Worker _Worker = new Worker();
		/// <summary>
		/// One menu is shared by all terminal controls. Its handlers act on the active session's
		/// active tab at click time, not on the control that was right-clicked.
		/// </summary>
		ContextMenuStrip _TerminalContextMenu;

		/// <summary>
		/// Order matters here. Settings must be loaded before MenuCommandHandlers and ToolStrip are
		/// built. Both of those must exist before the saved window modes are applied, because the
		/// MinimalisticMode setter updates the status bar through ToolStrip, and UpdateResizeMode
		/// reads MenuCommandHandlers.
		/// </summary>
		public MainWindowController(MainWindow wnd, PortableGUIService service)
		{
			_Window = wnd;
			GUIService = service;
			// A single popup is reused for every suggestion request. StaysOpen is true, so WPF
			// will not close it on outside clicks; it is closed explicitly on item selection, tab
			// change and loss of terminal focus. Focusable is false so keyboard focus stays in the
			// terminal.
			_VirtualTerminalPopup = new Popup { Child = new Border { Child = new VirtualTerminalPopup(this) }, StaysOpen = true, Focusable = false };
			// A null result from Load means nothing was saved, and the defaults are used instead.
			Settings = GlobalSettings.Load() ?? new GlobalSettings();
			MenuCommandHandlers = new MenuCommandHandlersImpl(this);
			ToolStrip = new ToolStripImpl(this, wnd.Dispatcher);
			Dispatcher = wnd.Dispatcher;

			_TerminalContextMenu = new ContextMenuStrip();
			_TerminalContextMenu.Items.Add("Copy", Properties.Resources.CopyHS, (s, e) => ActiveSession?.ActiveTab?.EditorControl?.Copy(true));
			_TerminalContextMenu.Items.Add("Paste", Properties.Resources.PasteHS, (s, e) => ActiveSession?.ActiveTab?.EditorControl?.Paste());
			_TerminalContextMenu.Items.Add("Copy All", null, (s, e) => CopyAll());
			_TerminalContextMenu.Items.Add("New Tab", Properties.Resources.add16, (s, e) => ActiveSession?.CreateNewTerminalPage(false));
			_TerminalContextMenu.Items.Add("Close Tab", Properties.Resources.delete16, (s, e) => CloseActivePage());

			// This placeholder entry, with no session and no connection settings, is the boundary
			// that FirstPseudoPage finds and before which AddSession inserts real sessions.
			AllSessions.Add(new SessionWrapper(this, null, null));
			// When no common preferences are stored, both window modes stay false.
			var commonPrefs = CommonGUIPreferences.Load();
			if (commonPrefs != null)
			{
				MinimalisticMode = commonPrefs.Minimalistic;
				FullScreenMode = commonPrefs.FullScreen;
			}
			ApplyGlobalVisualSettings();
		}


		Dock _SessionHeaderLocation;
		Dock _TabHeaderLocation;

		public Dock SessionHeaderLocation
		{
			get
			{ return _SessionHeaderLocation; }

			set
			{
				_SessionHeaderLocation = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SessionHeaderLocation)));
			}
		}

		public Dock TabHeaderLocation
		{
			get
			{ return _TabHeaderLocation; }

			set
			{
				_TabHeaderLocation = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TabHeaderLocation)));
			}
		}

		/// <summary>
		/// Reflects the current layout.
		/// </summary>
		public bool HideHeaders
		{
			// The count includes the placeholder. With one real session the count is 2 and headers
			// are hidden; a second real session makes it 3, and headers show unless
			// _HideHeadersAnyway is set.
			get { return AllSessions.Count < 3 || _HideHeadersAnyway; }
		}

		bool _HideHeadersAnyway;
		/// <summary>
		/// This setter is write-only and notifies HideHeaders rather than itself, because
		/// HideHeaders is the property that bindings read. Mouse movement sets it in minimalistic
		/// mode.
		/// </summary>
		public bool HideHeadersAnyway
		{
			set
			{
				_HideHeadersAnyway = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideHeaders)));
			}
		}

		/// <summary>
		/// Bottom, and any value not listed, map to Dock.Bottom.
		/// </summary>
		static Dock HeaderOrientationToDock(HeaderOrientation orient)
		{
			switch (orient)
			{
				case HeaderOrientation.Top:
					return Dock.Top;
				case HeaderOrientation.Left:
					return Dock.Left;
				case HeaderOrientation.Right:
					return Dock.Right;
				case HeaderOrientation.Bottom:
				default:
					return Dock.Bottom;
			}
		}

		/// <summary>
		/// Runs at construction and again after the settings dialog is accepted. The window's theme
		/// dictionary is passed by ref, so ApplyTheme can replace the stored reference.
		/// </summary>
		void ApplyGlobalVisualSettings()
		{
			TabHeaderLocation = HeaderOrientationToDock(Settings.TabHeaderOrientation);
			SessionHeaderLocation = HeaderOrientationToDock(Settings.SessionHeaderOrientation);
			MainWindow.ApplyTheme(_Window, Settings.Theme, ref _Window._ThemeDictionary);
		}

		/// <summary>
		/// A tab that does not implement ICloseableElement is left open without any message.
		/// </summary>
		void CloseActivePage()
		{
			var sess = ActiveSession;
			if (sess == null)
				return;
			(sess.ActiveTab as ICloseableElement)?.Close();
		}

		void CopyAll()
		{
			var ctl = ActiveSession?.ActiveTab?.EditorControl;
			if (ctl == null)
				return;
			ctl.CopyAll();
		}

		int _ActiveSessionIndex;
		public int ActiveSessionIndex
		{
			get { return _ActiveSessionIndex; }
			set
			{
				// The previous index is clamped into the range of real sessions, 0 to
				// FirstPseudoPage - 1. Example: [s1, s2, placeholder] with old index 2 gives
				// min(2, 1) = 1. With no real sessions, FirstPseudoPage is 0, the min gives -1,
				// and the max raises it to 0.
				int oldValue = Math.Max(Math.Min(_ActiveSessionIndex, FirstPseudoPage - 1), 0);
				_ActiveSessionIndex = value;
				var at = ActiveSession;
				// A placeholder was selected. The new index is kept for now, and a deferred call
				// at ContextIdle priority switches back to the last real session once pending
				// dispatcher work has run.
				if (at != null && at.Session == null)
				{
					Dispatcher.BeginInvoke(new Action(() => { ActiveSessionIndex = oldValue; }), DispatcherPriority.ContextIdle);
				}
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveSessionIndex)));
				// ActiveSession has no setter; it is derived from the index, so it needs its own
				// notification.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveSession))); //We need the second notification
				// Runs the tab switch for the new session: deactivating the old terminal,
				// activating the new one, and focusing it.
				OnActiveTabChanged(ActiveSession, ActiveSession?.ActiveTab);
				ActiveSession?.SCPController?.SendUpdateEventsAndGetStatistics();

				// Refreshes the status bar at once instead of waiting for the next 250 ms timer
				// tick.
				ToolStrip?.RefreshAndSendKeepalives();
			}
		}

		/// <summary>
		/// Index of the first entry with a null Session. FirstOrDefault yields 0 when no entry
		/// matches, so a list with no placeholder also gives 0. Example: [s1, s2, placeholder]
		/// gives 2.
		/// </summary>
		int FirstPseudoPage => Enumerable.Range(0, AllSessions.Count).FirstOrDefault(i => AllSessions[i].Session == null);

		/// <summary>
		/// Returns null for any index outside the list, including -1.
		/// </summary>
		public SessionWrapper ActiveSession => _ActiveSessionIndex < 0 || _ActiveSessionIndex >= AllSessions.Count ? null : AllSessions[_ActiveSessionIndex];
		public event PropertyChangedEventHandler PropertyChanged;
		internal TcpClient CreateX11Connection() => XServerLaunchWindow.CreateX11ConnectionFromArbitraryThread(Dispatcher, Settings, _Window);
		public GlobalSettings Settings { get; private set; }
		public MenuCommandHandlersImpl MenuCommandHandlers { get; }
		public ToolStripImpl ToolStrip { get; }

		/// <summary>
		/// A directory opens a new virtual-mode terminal page rooted at that path. A file opens an
		/// editor tab, or reactivates one already open for it. Errors go to a message box.
		/// </summary>
		public void HandleShortcut(VirtualTerminalPopupSummary.FileOrDirectoryInfo fdi)
		{
			try
			{
				if (fdi.IsDirectory)
					ActiveSession?.CreateNewTerminalPage(virtualMode: true, initialDirForVirtualMode: fdi.FullPath);
				else
					MenuCommandHandlers.CreateNewEditorTab(ActiveSession, fdi.FullPath);
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		/// <summary>
		/// Copies only the two window-mode flags into the caller's preferences object. CreateSubKey
		/// creates the key if it is absent, and the handle is disposed at once, so only the key's
		/// existence is ensured.
		/// </summary>
		public void ExportPreferences(CommonGUIPreferences prefs)
		{
			OpenSettingsKey()?.Dispose();
			prefs.FullScreen = FullScreenMode;
			prefs.Minimalistic = MinimalisticMode;
		}

		/// <summary>
		/// Creates the key under the current user's hive if it is missing. The caller owns the
		/// returned key and must dispose it.
		/// </summary>
		public static RegistryKey OpenSettingsKey()
		{
			return Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\SmarTTY\Settings");
		}

		internal SessionWrapper AddSession(SSHSession session, SSHConnectionSettings connectionSettings, bool createFirstPage)
		{
			// Read before the insert, so the new session lands after existing real sessions and
			// before the placeholder.
			int firstPage = FirstPseudoPage;
			var wrapper = new SessionWrapper(this, session, connectionSettings);
			if (createFirstPage)
				wrapper.CreateNewTerminalPage(false);
			// The count is taken before the insert, so a count of 1 means only the placeholder
			// exists and this is the first real session.
			wrapper.ShowNewSessionTab = (AllSessions.Count == 1);
			AllSessions.Insert(firstPage, wrapper);
			// Unsubscribing first keeps the handler registered exactly once across repeated calls.
			// It is attached after the insert, so the first AddSession's own insert does not
			// trigger it.
			AllSessions.CollectionChanged -= AllSessions_CollectionChanged;
			AllSessions.CollectionChanged += AllSessions_CollectionChanged;
			// Selecting the new index runs the full ActiveSessionIndex setter: notifications, tab
			// activation and a status refresh.
			ActiveSessionIndex = firstPage;
			return wrapper;
		}

		/// <summary>
		/// Keeps the first session's new-session tab in step with the list size. Example: closing
		/// the second of two sessions leaves [s1, placeholder], a count of 2, so s1 shows the tab
		/// again. A third entry hides it.
		/// </summary>
		private void AllSessions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// HideHeaders depends on the count, so every collection change re-notifies it.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideHeaders)));
			if (AllSessions.Count == 2 && AllSessions[0].Session != null)
				AllSessions[0].ShowNewSessionTab = true;
			else if (AllSessions.Count > 2 && AllSessions[0].Session != null)
				AllSessions[0].ShowNewSessionTab = false;
		}

		public void BeginInvoke(Action a) => Dispatcher.BeginInvoke(a);

		/// <summary>
		/// Builds one tab's control. Virtual mode creates a VirtualTerminalControl with no shell
		/// channel. Otherwise a shell is started over SSH, typed bytes are written to the channel,
		/// and size changes are sent as window changes. The Tag carries the channel and session
		/// that those handlers read back.
		/// </summary>
		public TerminalEmulatorControl CreateNewTerminal(SessionWrapper session, InitialCommand initialCommand, bool virtualMode, string initialDirForVirtualMode = null)
		{
			TerminalEmulatorControl ctl;

			// The virtual terminal is constructed with ActiveSession, while its Tag and close
			// handler use the session argument.
			if (virtualMode)
			{
				var vt = new VirtualTerminalControl(ActiveSession, initialDirForVirtualMode);
				vt.Tag = new TerminalTag { Session = session };

				ctl = vt;
				vt.CloseRequested += (s, e) =>
				{
					session.CloseTabPageForControl(vt);
				};
				vt.VirtualTerminalPopupRequested += MainWindowController_VirtualTerminalPopupRequested;
				vt.FileOpenRequested += Vt_FileOpenRequested;
			}
			else
			{
				ctl = new TerminalEmulatorControl();
				// The shell starts with the initial command, which may be null, and the "xterm"
				// terminal type. AttachChannelToControl is told whether a command was given.
				var ch = session.Session.StartShell(initialCommand.Command, "xterm", TerminalMode.CharacterAtTime);
				ch.SetupXTerm(TerminalMode.Raw);
				ctl.HandleTerminalInput = ShellTerminal_HandleTerminalInput;
				ctl.TerminalSizeChanged = ShellTerminal_TerminalSizeChanged;
				ctl.Tag = new TerminalTag { Channel = ch, Session = session };
				session.AttachChannelToControl(ctl, ch, initialCommand.Command != null);
			}
			// Every new control starts inactive; OnActiveTabChanged activates it when its tab is
			// selected.
			ctl.IsActive = false;
			ctl.MouseMove += anyctl_MouseMove;
			ctl.Worker = _Worker;
			ctl.ContextMenuStrip = _TerminalContextMenu;
			ctl.Settings = Settings;
			ctl.KeyDown += ctl_KeyDown;
			ctl.CtrlTabPressed = anyctl_CtrlTabPressed;
			ctl.KeyUp += anyctl_KeyUp;

			// With Echo set and a non-empty command, the command text plus CRLF is fed to the
			// local terminal model only, so it appears on screen as if typed.
			if (initialCommand.Echo && !string.IsNullOrEmpty(initialCommand.Command))
				ctl.TerminalModel.ProcessInput(initialCommand.Command + "\r\n");
			ctl.TerminalModel.AutoWrapLines = Settings.AutoWrapLines;

			// Applies colors, palette, beep and copy behavior from Settings, the same routine
			// reused after the settings dialog.
			ApplyTerminalSettings(ctl);
			try
			{
				// A font is set only when both a name and a non-zero size are configured. An
				// exception from the Font constructor is swallowed, and the control keeps its
				// default font.
				if (Settings.FontName != null && Settings.FontSize != 0)
					ctl.Font = new Font(Settings.FontName, (float)Settings.FontSize);
			}
			catch { }
			return ctl;
		}

		/// <summary>
		/// A missing line or column defaults to 0. CreateNewEditorTab either moves an existing tab
		/// for the file to that point or opens a new tab there.
		/// </summary>
		private void Vt_FileOpenRequested(object sender, VirtualTerminalControl.FileOpenRequestedEventArgs e)
		{
			try
			{
				this.MenuCommandHandlers.CreateNewEditorTab(ActiveSession, e.FileName, new BufferPoint(e.Line.GetValueOrDefault(), e.Column.GetValueOrDefault()));
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		private bool _SuppressTerminalResizeEvents;
		
		Popup _VirtualTerminalPopup;

		/// <summary>
		/// Rebinds the shared popup to a new SuggestionPopupController on each request, as both its
		/// DataContext and its custom placement callback, then opens it relative to the window.
		/// </summary>
		private void MainWindowController_VirtualTerminalPopupRequested(object sender, VirtualTerminalPopupRequestedEventArgs e)
		{
			this._VirtualTerminalPopup.Placement = PlacementMode.Custom;
			this._VirtualTerminalPopup.PlacementTarget = _Window;
			var popup = new SuggestionPopupController(this, e, this._VirtualTerminalPopup);
			this._VirtualTerminalPopup.DataContext = popup;
			this._VirtualTerminalPopup.CustomPopupPlacementCallback = popup.PlacePopup;
			this._VirtualTerminalPopup.IsOpen = true;
			popup.ItemSelected += (i,isEnter) =>
			{
				this._VirtualTerminalPopup.IsOpen = false;
				// Passing null makes FocusMainControlDelayed fall back to the active session's
				// active tab.
				FocusMainControlDelayed(null);
			};
			// Hands the controller back to the requesting terminal through the event args.
			e.PopupController = popup;
		}

		private void ApplyTerminalSettings(TerminalEmulatorControl trm)
		{
			trm.TerminalModel.ShowUnrecognizedCharactersAsHex = Settings.ShowUnrecognizedCharactersAsHex;
			trm.TerminalModel.LargeBlockCutoffPoint = Settings.LargeBlockCutoffPoint;
			trm.BeepMode = Settings.BeepMode;
			trm.BeepFileName = Settings.BeepFileName;
			trm.CopyOnSelection = Settings.CopyOnSelection;
			// An alpha of 0 in DefaultTextColor is treated as unset, and the control keeps its
			// current foreground.
			if (Settings.DefaultTextColor.Alpha != 0)
				trm.ForeColor = Settings.DefaultTextColor.ToWinformsColor();
			// The override palette is used only when both its Normal and Bright sets are present;
			// otherwise the built-in default palette is used.
			if(Settings.PaletteOverride?.Normal == null || Settings.PaletteOverride?.Bright == null)
				trm.ColorPalette = TerminalColors.PuTTY;
			else
				trm.ColorPalette = Settings.PaletteOverride;
		}

		/// <summary>
		/// Colors come from the editor settings resolved for the current theme. New line-number
		/// brushes are created on every call.
		/// </summary>
		private void ApplyEditorSettings(Editor edit)
		{
			var colors = Settings.Editor.GetEffectiveColors(Settings.Theme);
			edit.BackColor = colors.BackColor.ToWinformsColor();
			edit.ForeColor = colors.TextColor.ToWinformsColor();
			edit.LineNumberBackgroundBrush = new SolidBrush(colors.LineNumberBackground.ToWinformsColor());
			edit.LineNumberForegroundBrush = new SolidBrush(colors.LineNumberForeground.ToWinformsColor());
			edit.TabSize = Settings.Editor.TabSize;
			edit.HideLineNumbers = !Settings.Editor.ShowLineNumbers;
			edit.TabSize = Settings.Editor.TabSize;
		}

		public event Action OnLastSessionClosed;
		/// <summary>
		/// Removes and disposes the session. When no real session remains, OnLastSessionClosed is
		/// raised; placeholder entries are not counted.
		/// </summary>
		public void CloseSession(SessionWrapper session)
		{
			AllSessions.Remove(session);
			if(AllSessions.Count(s => s.Session != null) == 0)
				OnLastSessionClosed?.Invoke();
			else
				Dispatcher.BeginInvoke(new Action(() => { 
					// Runs after the removal has settled. If the index now points at a placeholder
					// or is negative, the last real session is selected. Example: [s1, s2, s3,
					// placeholder] with active index 2; closing s3 gives firstPage 2, and 2 >= 2
					// selects 1.
					var firstPage = FirstPseudoPage; 
					if (ActiveSessionIndex >= firstPage || ActiveSessionIndex < 0)
						ActiveSessionIndex = Math.Max(0, firstPage - 1);
				}), DispatcherPriority.ContextIdle);
			// Dispose runs before the deferred index fix-up executes.
			session.Dispose();
		}

		private void anyctl_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.ControlKey)
				ActiveSession?.OnCtrlReleased();
		}

		private void anyctl_CtrlTabPressed(EditorControl browser, bool bShift) => ActiveSession?.OnCtrlTabPressed(bShift);

		/// <summary>
		/// Three independent checks follow, each looking at the same key event.
		/// </summary>
		private void ctl_KeyDown(object sender, KeyEventArgs e)
		{
			var ctl = sender as TerminalEmulatorControl;
			// With UseCtrlShortcuts on, Ctrl+W closes this control's tab, and Ctrl+Shift+T or
			// Ctrl+Shift+N opens a new shell page.
			if (Settings.UseCtrlShortcuts)
			{
				if (e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.W)
					ActiveSession?.CloseTabPageForControl(ctl);
				else
					if (e.Control && !e.Alt && e.Shift && (e.KeyCode == Keys.T || e.KeyCode == Keys.N))
					ActiveSession?.CreateNewTerminalPage(false);
			}

			// Clipboard keys are skipped while a virtual terminal's suggestion popup is active, so
			// those keystrokes reach the popup. SuppressKeyPress keeps a handled Ctrl+C, Ctrl+X or
			// Ctrl+V from also producing a key press on the control.
			if (Settings.InterceptCtrlClipboardShortcuts && (ctl as VirtualTerminalControl)?.IsSuggestionPopupActive != true)
			{
				if (e.Control && !e.Alt && !e.Shift)
				{
					switch (e.KeyCode)
					{
						case Keys.C:
							ctl.Copy(true);
							e.SuppressKeyPress = true;
							break;
						case Keys.X:
							ctl.Cut();
							e.SuppressKeyPress = true;
							break;
						case Keys.V:
							ctl.Paste();
							e.SuppressKeyPress = true;
							break;
					}
				}
			}

			// Alt+Enter toggles full-screen mode regardless of either shortcut setting.
			if (!e.Control && e.Alt && !e.Shift)
				switch (e.KeyCode)
				{
					case Keys.Return:
						FullScreenMode = !FullScreenMode;
						break;
				}
		}

		private void ShellTerminal_TerminalSizeChanged(TerminalEmulatorControl sender, int newWidth, int newHeight, Worker w)
		{
			// The window-change request is sent on the shared worker, using the channel stored in
			// the control's Tag.
			w.Invoke(() => (sender.Tag as TerminalTag).Channel.SendWindowChange(newWidth, newHeight, 0, 0));
		}

		/// <summary>
		/// Input bytes are written directly to the shell channel's stream on the calling thread;
		/// the input type is not used.
		/// </summary>
		private void ShellTerminal_HandleTerminalInput(object sender, byte[] input, TerminalInputType type)
		{
			((TerminalTag)((TerminalEmulatorControl)sender).Tag).Channel.Stream.Write(input, 0, input.Length);
		}

		private void anyctl_MouseMove(object sender, MouseEventArgs e)
		{
			// Edge flags use a 30-unit proximity. This handler is shared by terminals and editors,
			// but the scrollbar logic below applies to terminals only.
			var rc = MiscHelpers.IsNearEdge(sender as System.Windows.Forms.Control, e.Location, 30);
			if(sender is TerminalEmulatorControl tc)
			{
				switch (Settings.VerticalScrollbarMode)
				{
					case GlobalSettings.ScrollbarMode.DisplayAlways:
						tc.VerticalScrollBarVisible = true;
						break;
					case GlobalSettings.ScrollbarMode.HideAlways:
						tc.VerticalScrollBarVisible = false;
						break;
					case GlobalSettings.ScrollbarMode.ShowNearRelevantEdge:
						tc.VerticalScrollBarVisible = rc.HasFlag(MiscHelpers.NearEdgeInfo.RightEdge);
						break;
				}
				switch (Settings.HorizontalScrollbarMode)
				{
					case GlobalSettings.ScrollbarMode.DisplayAlways:
						tc.HorizontalScrollBarVisible = true;
						break;
					case GlobalSettings.ScrollbarMode.HideAlways:
						tc.HorizontalScrollBarVisible = false;
						break;
					case GlobalSettings.ScrollbarMode.ShowNearRelevantEdge:
						tc.HorizontalScrollBarVisible = rc.HasFlag(MiscHelpers.NearEdgeInfo.BottomEdge);
						break;
				}
			}


			// In minimalistic mode the menu shows only near the top edge, and tab and session
			// headers show only near the edge they are docked to. Outside this mode, everything
			// stays visible on every move.
			if (MinimalisticMode)
			{
				MainMenuVisibility = BoolToVisibility(rc.HasFlag(MiscHelpers.NearEdgeInfo.TopEdge));
				HideTabHeaders = !IsNearRelatedEdge(Settings.TabHeaderOrientation, rc);
				HideHeadersAnyway = !IsNearRelatedEdge(Settings.SessionHeaderOrientation, rc);
			}
			else
			{
				MainMenuVisibility = BoolToVisibility(true);
				HideTabHeaders = false;
				HideHeadersAnyway = false;
			}
		}

		private static Visibility BoolToVisibility(bool v)
		{
			return v ? Visibility.Visible : Visibility.Collapsed;
		}

		bool _HideTabHeaders;
		public bool HideTabHeaders
		{
			get { return _HideTabHeaders; }
			set
			{
				// Mouse movement sets this constantly, so the equality check avoids repeating
				// notifications to bindings and to the active session.
				if (_HideTabHeaders == value)
					return;
				_HideTabHeaders = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideTabHeaders)));
				ActiveSession?.RaiseHideHeadersChanged();
			}
		}

		/// <summary>
		/// An unrecognized orientation returns false, which keeps that header hidden in
		/// minimalistic mode.
		/// </summary>
		bool IsNearRelatedEdge(HeaderOrientation orientation, MiscHelpers.NearEdgeInfo edges)
		{
			switch (orientation)
			{
				case HeaderOrientation.Left:
					return edges.HasFlag(MiscHelpers.NearEdgeInfo.LeftEdge);
				case HeaderOrientation.Right:
					return edges.HasFlag(MiscHelpers.NearEdgeInfo.RightEdge);
				case HeaderOrientation.Top:
					return edges.HasFlag(MiscHelpers.NearEdgeInfo.TopEdge);
				case HeaderOrientation.Bottom:
					return edges.HasFlag(MiscHelpers.NearEdgeInfo.BottomEdge);
				default:
					return false;
			}
		}

		Visibility _MainMenuVisibility;
		public Visibility MainMenuVisibility
		{
			get { return _MainMenuVisibility; }
			set
			{
				_MainMenuVisibility = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MainMenuVisibility)));
			}
		}

		public ConnectionSelectionWindow.ControllerImpl NewConnectionController { get; private set; }

		public Visibility DebugVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public string RemoteFileSaveHeader 
		{
			get
			{
				if(ActiveSession?.ActiveTab is EditorTabContext et)
					return "Save " + UnixPath.GetFileName(et.FilePath);
				return null;
			}
		}

		public Visibility SaveCommandVisibility => !string.IsNullOrEmpty(RemoteFileSaveHeader) ? Visibility.Visible : Visibility.Collapsed;

		bool _FullScreenMode;
		Rect _PreFullScreenRect;

		public Rect Bounds
		{
			// Reads and writes the window position and size in WPF units.
			get => new Rect (_Window.Left, _Window.Top, _Window.Width, _Window.Height);
			set
			{
				_Window.Left = value.Left;
				_Window.Top = value.Top;
				_Window.Width = value.Width;
				_Window.Height = value.Height;
			}
		}

		public bool FullScreenMode
		{
			get { return _FullScreenMode; }
			set
			{
				_FullScreenMode = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FullScreenMode)));
				if (value)
				{
					// Saves the windowed bounds for the way back. The target screen is the one
					// containing the window's top-left corner, and the window is then made
					// borderless and stretched over that screen's bounds.
					_PreFullScreenRect = Bounds;
					var screenRect = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)_Window.Left, (int)_Window.Top)).Bounds;
					_Window.WindowState = WindowState.Normal; //To work around a WPF issue where full-screen windows just paint the portion covered by the menu
					_Window.WindowStyle = WindowStyle.None;
					Bounds = new Rect(screenRect.Left, screenRect.Top, screenRect.Width, screenRect.Height);
				}
				else
				{
					_Window.WindowStyle = WindowStyle.SingleBorderWindow;
					// A default Rect has zero size, so leaving full screen without having entered
					// it leaves the window bounds untouched.
					if(_PreFullScreenRect.Width > 0 && _PreFullScreenRect.Height > 0)
						Bounds = _PreFullScreenRect;
				}
				UpdateResizeMode();
			}
		}

		bool _MinimalisticMode;
		public bool MinimalisticMode
		{
			get { return _MinimalisticMode; }
			set
			{
				// The field is set before UpdateResizeMode runs, which matters because that method
				// reads the value back through MenuCommandHandlers.MinimalisticMode.
				_MinimalisticMode = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimalisticMode)));
				ToolStrip.StatusBarVisibility = BoolToVisibility(!value);
				UpdateResizeMode();
			}
		}

		void UpdateResizeMode()
		{
			// Full screen forbids resizing. Minimalistic mode allows resizing without a grip.
			// Otherwise a size grip is shown.
			if (FullScreenMode)
				_Window.ResizeMode = ResizeMode.NoResize;
			else
				_Window.ResizeMode = MenuCommandHandlers.MinimalisticMode ? ResizeMode.CanResize : ResizeMode.CanResizeWithGrip;
		}

		public bool SuppressTerminalResizeEvents
		{
			get { return _SuppressTerminalResizeEvents; }
			set
			{
				_SuppressTerminalResizeEvents = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SuppressTerminalResizeEvents)));
				// Only the active tab's terminal receives the flag. OnActiveTabChanged moves it to
				// each newly activated terminal and clears it on the old one.
				var curTrm = (ActiveSession?.ActiveTab as NormalTabContext)?.Terminal;
				if (curTrm != null)
					curTrm.SuppressAtypicalEvents = value;
			}
		}

		public void LoadConnectionList()
		{
			if (NewConnectionController == null)
			{
				// Created once, lazily. Probe and sort preferences are copied, but the list is
				// limited to SSH connections.
				var prefs = CommonGUIPreferences.Load() ?? new CommonGUIPreferences();
				NewConnectionController = new ConnectionSelectionWindow.ControllerImpl(GUIService, false, null, new CommonGUIPreferences
				{
					ProbeConnections = prefs.ProbeConnections,
					SortMode = prefs.SortMode,
					ShownConnections = new ShownConnectionTypes { SSH = true }
				}, true);
				NewConnectionController.SessionCreated += NewConnectionController_SessionCreated;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewConnectionController)));
			}
		}
		public event Action CloseNewConnectionPopup;
		private void NewConnectionController_SessionCreated()
		{
			// Deferred through the dispatcher. The new session gets a first terminal page before
			// the popup is closed.
			BeginInvoke(() =>
			{
				AddSession(NewConnectionController.CreatedSession, NewConnectionController.SelectedSettings, true);
				CloseNewConnectionPopup?.Invoke();
			});
		}

		/// <summary>
		/// Last tab passed through OnActiveTabChanged; it identifies the terminal to deactivate on
		/// the next switch.
		/// </summary>
		ITabContext _ActiveTab;

		public void OnActiveTabChanged(SessionWrapper session, ITabContext activeTab)
		{
			// Notifications from sessions other than the active one, and repeats for the same tab,
			// are ignored.
			if (session != ActiveSession)
				return;
			if (_ActiveTab == activeTab)
				return;
			// Both lookups happen before _ActiveTab is overwritten, so the old terminal can still
			// be found.
			var oldCtl = (_ActiveTab as NormalTabContext)?.Terminal;
			var newCtl = (activeTab as NormalTabContext)?.Terminal;
			_ActiveTab = activeTab;
			if (oldCtl != null)
			{
				oldCtl.IsActive = false;
				oldCtl.SuppressAtypicalEvents = false;
				oldCtl.LostFocus -= ActiveTerminal_LostFocus;
			}

			if (newCtl != null)
			{
				newCtl.IsActive = true;
				// Scrollbars start visible only in DisplayAlways mode. In edge mode they stay
				// hidden until mouse movement near the edge shows them.
				newCtl.VerticalScrollBarVisible = Settings.VerticalScrollbarMode == GlobalSettings.ScrollbarMode.DisplayAlways;
				newCtl.HorizontalScrollBarVisible = Settings.HorizontalScrollbarMode == GlobalSettings.ScrollbarMode.DisplayAlways;
				newCtl.SuppressAtypicalEvents = SuppressTerminalResizeEvents;
				newCtl.LostFocus += ActiveTerminal_LostFocus;
			}

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteFileSaveHeader)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SaveCommandVisibility)));

			_VirtualTerminalPopup.IsOpen = false;

			FocusMainControlDelayed(activeTab);
		}

		private void FocusMainControlDelayed(ITabContext activeTab)
		{
			if (activeTab == null)
				activeTab = ActiveSession?.ActiveTab;

			if (activeTab == null)
				return;
			// Deferred to ContextIdle priority so focus is set after pending dispatcher work. WPF
			// focus inside the window is set first, and then the tab focuses its own main control.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				if (activeTab?.Control != null)
				{
					var got = System.Windows.Input.FocusManager.GetFocusedElement(_Window);
					System.Windows.Input.FocusManager.SetFocusedElement(_Window, activeTab.Control);
				}
				activeTab?.FocusMainControl();
				// Failures while adjusting the cursor blink are ignored.
				try
				{
					(activeTab.EditorControl as VirtualTerminalControl)?.DisableCursorBlinkIfInactive();
				}
				catch { }
			}), DispatcherPriority.ContextIdle);
		}

		private void ActiveTerminal_LostFocus(object sender, EventArgs e)
		{
			_VirtualTerminalPopup.IsOpen = false;
		}

		public void Dispose()
		{
			// Iterates a copy so changes to AllSessions during disposal do not disturb the loop.
			// Placeholder entries are skipped.
			foreach (var s in AllSessions.ToArray())
				if (s.Session != null)
					s.Dispose();
			_Worker.Dispose();
			NewConnectionController?.Dispose();
			ToolStrip?.Dispose();
		}

		public System.Windows.Point PointFromScreen(System.Windows.Point point) => _Window.PointFromScreen(point);

		/// <summary>
		/// Each command reads the active session when it runs. Most report failures, including the
		/// "no active tab" case, through a message box.
		/// </summary>
		public class MenuCommandHandlersImpl : INotifyPropertyChanged
		{
			MainWindowController _Controller;

			public MenuCommandHandlersImpl(MainWindowController mainWindowController)
			{
				_Controller = mainWindowController;
			}

			/// <summary>
			/// A missing editor tab is raised as an exception so it reaches the same message box.
			/// </summary>
			internal void SaveFile()
			{
				try
				{
					var etc = _Controller.ActiveSession?.ActiveTab as EditorTabContext;
					if (etc == null)
						throw new Exception("No active editor tab");
					etc.Editor.Save();
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// A session is added only when the modal dialog returns true and actually produced a
			/// session.
			/// </summary>
			internal void NewSession()
			{
				var dlg = new ConnectionSelectionWindow(_Controller.GUIService, false);
				if (dlg.ShowDialog() == true)
					if (dlg.Controller.CreatedSession != null)
						_Controller.AddSession(dlg.Controller.CreatedSession, dlg.Controller.SelectedSettings, true);
			}

			internal void CloseTab()
			{
				_Controller.CloseActivePage();
			}

			internal void ReplayLog()
			{
				try
				{
					var curTrm = (_Controller.ActiveSession?.ActiveTab as NormalTabContext)?.Terminal;
					if (curTrm == null)
						throw new Exception("No active terminal");
					var dlg = new System.Windows.Forms.OpenFileDialog();
					if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						using (var stream = File.OpenRead(dlg.FileName))
						{
							// The whole file is read into memory and decoded as UTF-8 before the
							// non-modal replay form is opened for the current terminal.
							var data = new byte[stream.Length];
							stream.Read(data, 0, data.Length);
							new LogReplayForm(System.Text.Encoding.UTF8.GetString(data), curTrm).Show();
						}
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			internal void MakeLog()
			{
				try
				{
					var curTrm = (_Controller.ActiveSession?.ActiveTab as NormalTabContext)?.Terminal;
					if (curTrm == null)
						throw new Exception("No active terminal");
					var dlg = new System.Windows.Forms.SaveFileDialog();
					// One flag serves the whole window. The second call clears LogFileName on
					// the terminal that started logging.
					if (_LogInProgress)
						_LogTerminal.LogFileName = null;
					else
						if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						curTrm.LogFileName = dlg.FileName;
					else
						return;
					// The terminal is chosen from the old flag value before the flag flips.
					// Starting remembers the current terminal, so stopping reaches it even from
					// another tab. Cancelling the save dialog returns earlier and leaves both
					// fields unchanged.
					_LogTerminal = _LogInProgress ? null : curTrm;
					_LogInProgress = !_LogInProgress;
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}
			bool _LogInProgress;
			TerminalEmulatorControl _LogTerminal;

			internal void OpenFile(ITabContext tabWithCurrentDir = null)
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session is active");

					// With no explicit tab, the active tab's current directory is used.
					tabWithCurrentDir = tabWithCurrentDir ?? session.ActiveTab;

					var dlg = session.CreateRemoteOpenFileDialog();
					// Falls back to the session's last download directory when no current
					// directory can be extracted.
					string initialDir = session.TryExtractCurrentDir(tabWithCurrentDir) ?? session.LastDownloadDir;
					
					// A virtual terminal supplies its own directory. Otherwise the last used open
					// directory is reused when the extracted directory matches the one recorded at
					// the last open. Example: a last open of /etc/x from /home/u, followed by
					// another open from /home/u, starts in /etc.
					if(tabWithCurrentDir is NormalTabContext ntc && ntc.Terminal is VirtualTerminalControl vt)
						dlg.SetDefaultDir(vt.TryGetCurrentDir());
					else if (initialDir == session.CurrentDirDuringLastOpen && !string.IsNullOrEmpty(session.LastUsedOpenDir))
						dlg.SetDefaultDir(session.LastUsedOpenDir);
					else
						dlg.SetDefaultDir(initialDir);

					string file = dlg.Show();
					// Both directories are recorded only when a file was chosen.
					if (file != null)
					{
						session.LastUsedOpenDir = UnixPath.GetDirectoryName(file);
						session.CurrentDirDuringLastOpen = initialDir;
						CreateNewEditorTab(session, file);
					}
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			public void CreateNewEditorTab(SessionWrapper session, string fn, BufferPoint initialLoc = default(BufferPoint))
			{
				// An editor already open for this file is reactivated and moved to the location. A
				// failure in ShowLocation is swallowed.
				var matching = session.TryActivateEditorForFile(fn);
				if(matching != null)
				{
					try
					{
						matching.Editor.ShowLocation(initialLoc, EditorControl.SearchLocationFlags.ZeroBasedIndex);
					}
					catch { }
					return;
				}
				var ctl = new Editor(session, fn, _Controller.Settings, initialLoc, MessageBoxes.Exception);
				ctl.SingleLineMode = false;
				var editor = ctl;
				editor.CtrlTabPressed = _Controller.anyctl_CtrlTabPressed;
				editor.KeyUp += _Controller.anyctl_KeyUp;
				editor.KeyDown += editor_KeyDown;
				editor.MouseMove += _Controller.anyctl_MouseMove;
				editor.UnsavedChangesIndicatorChanged += editor_UnsavedChanged;
				editor.CloseRequested += (s, e) => session.CloseFirstMatchingPage(i => i.EditorControl == editor, true);
				_Controller.ApplyEditorSettings(editor);
				// The tab context is stored in Tag, where the title and F3 handlers read it. It is
				// assigned last, so events raised earlier find no context and are ignored.
				editor.Tag = session.AddNewFileEditorOrThrow(editor, fn);
			}

			private void editor_UnsavedChanged(Editor editor, bool newValue)
			{
				var tabContext = editor.Tag as EditorTabContext;
				if (tabContext != null)
				{
					// Trailing spaces and asterisks are stripped, and " *" is added back while the
					// editor is modified. Example: "a.txt *" becomes "a.txt", then "a.txt *".
					var oldTitle = tabContext.Title.TrimEnd(' ', '*');
					if (editor.IsModified)
						tabContext.Title = oldTitle + " *";
					else
						tabContext.Title = oldTitle;
				}
			}

			private void editor_KeyDown(object sender, KeyEventArgs e)
			{
				// Ctrl+S saves, Ctrl+O opens, Ctrl+W closes the tab and Ctrl+F activates search.
				// F3, with or without Shift, repeats the search through the tab's searcher,
				// passing the Shift state along.
				if (e.Control && !e.Alt && !e.Shift)
				{
					switch (e.KeyCode)
					{
						case Keys.S:
							SaveFile();
							break;
						case Keys.O:
							OpenFile();
							break;
						case Keys.W:
							CloseTab();
							break;
						case Keys.F:
							Search();
							break;
					}
				}
				else
					if (!e.Control && !e.Alt && e.KeyCode == Keys.F3)
				{
					(((sender as EditorControl)?.Tag as EditorTabContext))?.Searcher?.Search(e.Shift);
				}
			}

			internal void Search()
			{
				_Controller.ActiveSession?.ActiveTab?.Searcher?.Activate();
			}

			public bool AutoCloseTabs
			{
				get => _Controller.Settings.AutoCloseTabs;
				set
				{
					_Controller.Settings.AutoCloseTabs = value;
					_Controller.Settings.Save();
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoCloseTabs)));
				}
			}

			internal void Copy() => _Controller.ActiveSession?.ActiveTab?.EditorControl?.Copy(true);
			internal void Paste() => _Controller.ActiveSession?.ActiveTab?.EditorControl?.Paste();
			internal void CopyAll() => _Controller.CopyAll();

			internal void SCPTransfers()
			{
				_Controller.ActiveSession?.SCPController?.Show();
			}

			public bool AutoWrapLines
			{
				get => _Controller.Settings.AutoWrapLines;
				set
				{
					_Controller.Settings.AutoWrapLines = value;
					_Controller.Settings.Save();
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoWrapLines)));
					// Saved at once and pushed into every existing terminal in all sessions.
					// Terminals created later read the setting in CreateNewTerminal.
					foreach (var s in _Controller.AllSessions)
						foreach (var page in s.Tabs.OfType<NormalTabContext>())
							if (page.Terminal != null)
								page.Terminal.TerminalModel.AutoWrapLines = value;
				}
			}


			internal void UploadFile()
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");
					var dlg = new SimpleLinuxFileSelectionDialog(session.ExecuteAsyncCommand) { InitialLocation = _Controller.Settings.DefaultUploadDirectory };
					if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
						return;
					// The chosen directory is stored raw, expanded by the session where it starts
					// with a home reference, stored again and saved before the upload starts.
					_Controller.Settings.DefaultUploadDirectory = dlg.SelectedLinuxDir;
					var str = _Controller.Settings.DefaultUploadDirectory;
					session.ExpandHomeDirIfNeeded(ref str);
					_Controller.Settings.DefaultUploadDirectory = str;
					_Controller.Settings.Save();
					session.DoUploadFile(dlg.SelectedFile, _Controller.Settings.DefaultUploadDirectory);
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}


			internal void Settings()
			{
				var dlg = new GlobalSettingsWindow(_Controller.Settings) { Owner = _Controller._Window };
				if (dlg.ShowDialog() == true)
				{
					_Controller.Settings.Save();
					System.Drawing.Font font = null;
					try
					{
						// A failure to compute the font leaves it null, and that null is still
						// assigned to every terminal below.
						font = _Controller.Settings.ComputeEffectiveFont();
					}
					catch { }

					foreach (var s in _Controller.AllSessions)
					{
						foreach (var page in s.Tabs)
						{
							var trc = page as NormalTabContext;
							if (trc != null)
							{
								var trm = trc.Terminal;
								trm.Font = font;
								_Controller.ApplyTerminalSettings(trm);
								// After the new font and settings, each terminal's canvas is
								// resized and the view is scrolled to the end.
								trm.AdjustCanvasSizeAndStartBackgroundHitUpdates();
								trm.ScrollToEnd();
							}
							else if (page is EditorTabContext etc)
								_Controller.ApplyEditorSettings(etc.Editor);
						}
					}
					_Controller.ApplyGlobalVisualSettings();
				}
			}


			internal void SetupPublicKey()
			{
				var session = _Controller.ActiveSession;
				if (session == null)
					return;
				new CreateOrModifyPublicKeyForm(session.Session, session.Settings).ShowDialog();
			}

			internal void About()
			{
				new AboutForm().ShowDialog();
			}

			internal void DownloadDir()
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");
					var dlg = new UploadOrDownloadDirectoryForm(session.Session.Connection, false) { LocalDirectoryName = _Controller.Settings.DefaultDownloadDirectory };
					// These dialogs are non-modal. Their chosen directories are saved only when
					// the form closes.
					dlg.FormClosed += Frm_FormClosed;
					dlg.Show();
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// Persists the upload or download side according to the form's direction, then saves
			/// the settings.
			/// </summary>
			private void Frm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
			{
				var frm = (UploadOrDownloadDirectoryForm)sender;
				if (frm.Upload)
					_Controller.Settings.DefaultUploadDirectory = frm.LinuxDirectoryName;
				else
					_Controller.Settings.DefaultDownloadDirectory = frm.LocalDirectoryName;
				_Controller.Settings.Save();
			}

			internal void UploadDir()
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");
					var dlg = new UploadOrDownloadDirectoryForm(session.Session.Connection, true) { LinuxDirectoryName = _Controller.Settings.DefaultUploadDirectory };
					dlg.FormClosed += Frm_FormClosed;
					dlg.Show();
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			public void QuickDownload(string fn = null)
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");
					// With no file name given, the user picks a remote file; cancelling returns
					// without downloading.
					if (fn == null)
					{
						fn = session.CreateRemoteOpenFileDialog().Show();
						if (fn == null)
							return;
					}
					var dir = _Controller.Settings.DefaultDownloadDirectory;
					// The default download directory is used when it exists locally. Otherwise the
					// user picks a folder for this download only, and it is not saved.
					if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
					{
						var dlg = new FolderBrowserDialog { Description = "Select download directory" };
						if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
							return;
						dir = dlg.SelectedPath;
					}
					DoDownloadFile(fn, dir, _Controller.Settings.OpenLocalDirAfterDownload);
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			internal void DownloadFile()
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");
					// The picker starts in the shell's current directory, or the last download
					// directory when none can be extracted.
					var initialDir = session.TryExtractCurrentDir(null) ?? session.LastDownloadDir;
					var dlg = new LinuxFileSelectionForm(session.ExecuteAsyncCommand, initialDir, true)
					{
						OpenFileAfterDownload = _Controller.Settings.OpenLocalDirAfterDownload,
						LocalDirectory = _Controller.Settings.DefaultDownloadDirectory
					};
					if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
						return;

					// The chosen local directory is persisted; the open-after-download choice
					// applies to this download only.
					_Controller.Settings.DefaultDownloadDirectory = dlg.LocalDirectory;
					_Controller.Settings.Save();

					DoDownloadFile(dlg.FileName, dlg.LocalDirectory, dlg.OpenFileAfterDownload);
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			private void DoDownloadFile(string file, string localDir, bool openWhenDone)
			{
				_Controller.ActiveSession?.DoDownloadFile(file, localDir, openWhenDone);
			}

			public bool MinimalisticMode
			{
				get => _Controller.MinimalisticMode;
				set
				{
					_Controller.MinimalisticMode = value;
					// The warning shows only when enabling the mode and only while not suppressed.
					// The user's choice to stop showing it is saved.
					if(value && _Controller.Settings.ShowMinimalisticModeWarning)
						using(var frm = new MinimalisticModeWarning())
						{
							frm.ShowDialog();
							_Controller.Settings.ShowMinimalisticModeWarning = !frm.DontShowThisWarningAnymore;
							_Controller.Settings.Save();
						}
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimalisticMode)));
				}
			}
			public event PropertyChangedEventHandler PropertyChanged;

			public bool FullScreenMode
			{
				get => _Controller.FullScreenMode;
				// A pass-through with no notification of its own; the controller raises its own
				// FullScreenMode change.
				set => _Controller.FullScreenMode = value;
			}
		}

		public class ToolStripImpl : INotifyPropertyChanged, IDisposable
		{
			string _Status1;
			string _Status2;
			Visibility _ProgressVisibility;
			double _Progress;
			readonly MainWindowController _Controller;
			readonly DispatcherTimer _Timer;

			public event PropertyChangedEventHandler PropertyChanged;
			public string Status1
			{
				get { return _Status1; }
				set
				{
					_Status1 = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status1)));
				}
			}

			public string Status2
			{
				get { return _Status2; }
				set
				{
					_Status2 = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status2)));
				}
			}

			public Visibility ProgressVisibility
			{
				get { return _ProgressVisibility; }
				set
				{
					_ProgressVisibility = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressVisibility)));
				}
			}

			public ToolStripImpl(MainWindowController controller, Dispatcher dispatcher)
			{
				_Controller = controller;
				// The timer starts immediately and ticks every 250 ms on the dispatcher of the
				// constructing thread.
				_Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250), IsEnabled = true };
				_Timer.Tick += (s, e) =>
				{
					RefreshAndSendKeepalives();
				};
			}

			Visibility _StatusBarVisibility;

			public Visibility StatusBarVisibility
			{
				get { return _StatusBarVisibility; }
				set
				{
					_StatusBarVisibility = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusBarVisibility)));
				}
			}

			public void RefreshAndSendKeepalives()
			{
				try
				{
					// Refreshes the window's context menu on every tick before any status work.
					_Controller._Window.UpdateContextMenu();

					var session = _Controller.ActiveSession;
					// With no active session, the method returns here, so no keepalives are sent
					// on that tick.
					if (session == null)
					{
						Status1 = "No active session";
						Status2 = null;
						ProgressVisibility = Visibility.Collapsed;
						return;
					}
					// A missing SCP controller yields empty statistics, which reads as "no
					// transfers".
					var scpStatistics = _Controller.ActiveSession?.SCPController?.SendUpdateEventsAndGetStatistics() ?? new SCPController.SCPStatistics();

					if (scpStatistics.TotalActiveOrQueuedTransfers == 0)
					{
						Status1 = "SCP: No transfers";
						ProgressVisibility = Visibility.Collapsed;
					}
					else
					{
						ProgressVisibility = Visibility.Visible;
						if (session.TransferManager.IsPaused())
							Status1 = $"SCP: paused ({scpStatistics.TotalDone.GetFileSizeString()}/{scpStatistics.TotalSize.GetFileSizeString()})";
						else
						{
							Status1 = $"SCP: {scpStatistics.TotalTransfers} transfers ({scpStatistics.TotalDone.GetFileSizeString()}/{scpStatistics.TotalSize.GetFileSizeString()})";
						}
						// Clamps the inputs to the progress ratio: a zero total becomes 1 to avoid
						// division by zero, and a done count above the total resets to 0. Example:
						// done 150 of 100 gives progress 0.
						if (scpStatistics.TotalSize == 0)
							scpStatistics.TotalSize = 1;
						if (scpStatistics.TotalDone > scpStatistics.TotalSize)
							scpStatistics.TotalDone = 0;
						Progress = (double)scpStatistics.TotalDone / scpStatistics.TotalSize;
					}
					// Bandwidth figures come from the active session only.
					var bs = session.Session.GetBandwidthStatistics();
					Status2 = $"{bs.TotalSent.GetFileSizeString()}B sent, {bs.TotalReceived.GetFileSizeString()}B received";

					// Keepalives go to every real session. A failure for one session is ignored so
					// the others still get theirs.
					foreach (var s in _Controller.AllSessions)
					{
						try
						{
							s.Session?.SendKeepAlive();
						}
						catch { }
					}
				}
				catch (Exception ex)
				{
					// Any failure replaces the status text with the exception message and hides
					// the progress bar.
					Status1 = ex.Message;
					Status2 = null;
					ProgressVisibility = Visibility.Collapsed;
				}
			}

			public double Progress
			{
				get { return _Progress; }
				set
				{
					_Progress = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress)));
				}
			}

			public void Dispose()
			{
				// Disabling the timer stops further refreshes and keepalives.
				_Timer.IsEnabled = false;
			}
		}
	}
}
