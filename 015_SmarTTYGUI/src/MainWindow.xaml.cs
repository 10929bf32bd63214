/*
 * Hosts the main terminal window: it applies the dark theme, restores saved window placement,
 * makes a MainWindowController the DataContext, registers the first SSH session and opens its
 * first terminal page, asking about the virtual terminal mode when the settings say Ask. Most
 * event handlers pass the work to Controller.MenuCommandHandlers or to the object in the sender's
 * DataContext (a TextSearcher, a transfer, a closeable tab). A 300 ms one-shot timer keeps
 * terminal resize events suppressed until resizing pauses. Closing the window saves preferences
 * and disposes the controller. Alt key combinations are passed to the active virtual terminal as
 * hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ManagedLibSSH2;
using ManagedLibSSH2.Connections;
using SmarTTY.GUI.Backend;
using Dravidor.GUI.Portable.Services;
using ManagedLibSSH2.Settings;
using VisualTTY;
using SmarTTYTheme = ManagedLibSSH2.Settings.SmarTTYTheme;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Debounces window resizing. Each size change restarts this timer, and only its Tick turns
		/// terminal resize events back on. A drag lasting two seconds therefore lets resize events
		/// through only 300 ms after the last size change.
		/// </summary>
		DispatcherTimer _ResizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300), IsEnabled = false };
		public readonly MainWindowController Controller;
		readonly InitialCommand _InitialCommand;

		public MainWindow(PortableGUIService service, SSHSession session, SSHConnectionSettings connectionSettings, string initialCommand = null, bool echoInitialCommand = false)
		{
			// Runs before InitializeComponent so the theme dictionary is already merged into
			// Resources when the XAML content loads. It always starts as Dark here because no
			// controller or settings exist yet.
			ApplyTheme(this, SmarTTYTheme.Dark, ref _ThemeDictionary);

			InitializeComponent();

			var prefs = CommonGUIPreferences.Load();
			// An error while restoring the saved placement is ignored, so a broken preferences
			// entry leaves the XAML defaults in place instead of stopping the window from opening.
			try
			{
				if (prefs != null)
					prefs.MainWindow.Apply(this);
			}
			catch { }

			_InitialCommand = new InitialCommand(initialCommand, echoInitialCommand);
			this.DataContext = Controller = new MainWindowController(this, service);

			Controller.CloseNewConnectionPopup += () => NewConnectionPopup.IsOpen = false;
			// When the last session ends the window closes, and that closing runs OnClosed, which
			// saves preferences.
			Controller.OnLastSessionClosed += Close;
			var firstSession = Controller.AddSession(session, connectionSettings, false);

			var mode = Controller.Settings.VirtualTerminal.DefaultMode;
			// The intro dialog appears only when no initial command was given and the mode is Ask.
			// True gives Enabled and false gives Disabled. A null result leaves the mode at Ask,
			// so the next step opens a plain page. The choice is saved only when the remember box
			// is checked.
			if (_InitialCommand.Command == null && mode == VisualTTY.VirtualTerminalMode.Ask)
			{
				var dlg = new VirtualTerminalIntroWindow(Controller.Settings);
				var result = dlg.ShowDialog();
				if (result.HasValue)
				{
					mode = result.Value ? VisualTTY.VirtualTerminalMode.Enabled : VisualTTY.VirtualTerminalMode.Disabled;
					if (dlg.cbRemember.IsChecked == true)
					{
						Controller.Settings.VirtualTerminal.DefaultMode = mode;
						Controller.Settings.Save();
					}
				}
			}

			// An initial command always goes to a plain terminal page, even when the virtual
			// terminal mode is Enabled.
			if (_InitialCommand.Command == null && mode == VisualTTY.VirtualTerminalMode.Enabled)
				firstSession.CreateNewTerminalPage(true);
			else
				firstSession.CreateNewTerminalPage(false, _InitialCommand);

			_ResizeTimer.Tick += _ResizeTimer_Tick;
		}

		void _ResizeTimer_Tick(object sender, EventArgs e)
		{
			// One-shot: the timer stops itself, so each burst of resizing produces a single Tick.
			_ResizeTimer.IsEnabled = false;
			if (Controller != null)
				Controller.SuppressTerminalResizeEvents = false;
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			// Stop followed by Start restarts the 300 ms countdown from zero.
			_ResizeTimer.Stop();
			_ResizeTimer.Start();
			if (Controller != null)
				Controller.SuppressTerminalResizeEvents = true;
		}

		private ToggleButton _LastActiveNewConnectionButton;

		/// <summary>
		/// Replaces, rather than adds to, a window's theme. The caller keeps the dictionary that
		/// was last applied through the ref parameter, so it can be removed before the new one is
		/// merged. A theme value with no case here merges a dictionary with no Source.
		/// </summary>
		public static void ApplyTheme(Window wnd, ManagedLibSSH2.Settings.SmarTTYTheme theme, ref ResourceDictionary themeDictionary)
		{
			var themeSource = new ResourceDictionary();
			switch (theme)
			{
				case SmarTTYTheme.Dark:
					themeSource.Source = new Uri("pack://application:,,,/GUI/Styles/Dark/Style.xaml");
					break;
				case SmarTTYTheme.Light:
					themeSource.Source = new Uri("pack://application:,,,/GUI/Styles/Light/Style.xaml");
					break;
			}
			if (themeDictionary != null)
				wnd.Resources.MergedDictionaries.Remove(themeDictionary);

			themeDictionary = themeSource;
			wnd.Resources.MergedDictionaries.Add(themeSource);
		}

		private void ToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			_LastActiveNewConnectionButton = sender as ToggleButton;
			if (_LastActiveNewConnectionButton == null)
				return;

			// The list is reloaded each time the popup opens, and the selection is cleared so that
			// choosing the same entry as last time still raises SelectionChanged.
			Controller.LoadConnectionList();
			NewConnectionPopup.PlacementTarget = _LastActiveNewConnectionButton;
			lstConnections.SelectedItem = null;
			NewConnectionPopup.IsOpen = true;
		}

		private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
		{
			NewConnectionPopup.IsOpen = false;
		}

		private void NewConnectionPopup_Closed(object sender, EventArgs e)
		{
			// Keeps the toggle button in step with the popup when it closes in some other way, for
			// example by a click outside it.
			if (_LastActiveNewConnectionButton != null)
				_LastActiveNewConnectionButton.IsChecked = false;
		}

		private void NewConnectionSelected(object sender, SelectionChangedEventArgs e)
		{
			// A null selection, such as the one set when the popup opens, is not a wrapper and is
			// ignored.
			ConnectionSelectionWindow.IConnectionSettingsWrapper wrapper = (sender as ListBox)?.SelectedItem as ConnectionSelectionWindow.IConnectionSettingsWrapper;
			if (wrapper != null)
				Controller.NewConnectionController.ConnectWithSettings(wrapper);
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// Preferences are loaded fresh from storage, then updated with the controller's state
			// and the window placement before saving. The controller is disposed even when nothing
			// could be loaded.
			var prefs = CommonGUIPreferences.Load();
			if (prefs != null)
			{
				Controller.ExportPreferences(prefs);
				prefs.MainWindow.Save(this);
				prefs.Save();
			}

			Controller.Dispose();
		}

		private void NewTab_Click(object sender, RoutedEventArgs e)
		{
			Controller.ActiveSession?.CreateNewTerminalPage();
		}

		private void OpenFile_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.OpenFile(null);
		}

		private void SaveFile_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.SaveFile();
		}

		private void NewSession_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.NewSession();
		}

		private void CloseTab_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.CloseTab();
		}

		private void ReplayLog_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.ReplayLog();
		}

		private void MakeLog_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.MakeLog();
		}

		private void Exit_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Find_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.Search();
		}

		private void Copy_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.Copy();
		}

		private void Paste_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.Paste();
		}

		private void SCPTransfers_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.SCPTransfers();
		}

		private void CopyAll_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.CopyAll();
		}

		private void Download_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.DownloadFile();
		}

		private void QuickDownload_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.QuickDownload(null);
		}

		private void Upload_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.UploadFile();
		}

		private void DownloadDir_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.DownloadDir();
		}

		private void UploadDir_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.UploadDir();
		}

		private void PublicKey_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.SetupPublicKey();
		}

		private void Settings_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.Settings();
		}

		private void About_Click(object sender, RoutedEventArgs e)
		{
			Controller.MenuCommandHandlers.About();
		}

		/// <summary>
		/// The searcher comes from the button's DataContext. True searches upward, and Enter in the
		/// search box searches downward.
		/// </summary>
		private void SearchUp_Click(object sender, RoutedEventArgs e)
		{
			(((sender as FrameworkElement)?.DataContext) as TextSearcher)?.Search(true);
		}

		private void SearchDown_Click(object sender, RoutedEventArgs e)
		{
			(((sender as FrameworkElement)?.DataContext) as TextSearcher)?.Search(false);
		}

		private void Border_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Acts only when the border becomes visible and a TextBox is recorded as focused on
			// it.
			if (sender is Border border && e.NewValue is bool && (bool)e.NewValue)
			{
				if (FocusManager.GetFocusedElement(border) is TextBox edit)
				{
					edit.SelectAll();
					// Focus is set at ContextIdle priority, so it runs after the visibility change
					// has been processed.
					Dispatcher.BeginInvoke(new Action(() => FocusManager.SetFocusedElement(this, edit)), System.Windows.Threading.DispatcherPriority.ContextIdle);
				}
			}
		}

		private void CloseSearch_Click(object sender, RoutedEventArgs e)
		{
			(((sender as FrameworkElement)?.DataContext) as TextSearcher)?.Hide();
		}

		private void txtSearch_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				(((sender as FrameworkElement)?.DataContext) as TextSearcher)?.Search(false);
			else if (e.Key == Key.Escape)
				(((sender as FrameworkElement)?.DataContext) as TextSearcher)?.Hide();
		}

		protected override void OnDrop(DragEventArgs e)
		{
			base.OnDrop(e);
			// Dropped local file paths are uploaded through the active session. With no session
			// the drop does nothing.
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				var localFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
				Controller.ActiveSession?.UploadFiles(localFiles);
			}
		}

		protected override void OnDragEnter(DragEventArgs e)
		{
			base.OnDragEnter(e);

			// Only file drops show the copy cursor, which matches the file data OnDrop accepts.
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
				e.Effects = DragDropEffects.Copy;
			else
				e.Effects = DragDropEffects.None;
		}

		private void CloseTabButton_Click(object sender, RoutedEventArgs e)
		{
			// Errors raised while closing a tab are shown in a message box instead of propagating
			// out of the click handler.
			try
			{
				(((sender as FrameworkElement)?.DataContext) as ICloseableElement)?.Close();
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		internal ResourceDictionary _ThemeDictionary;

		private void SCPVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue is bool && (bool)e.NewValue)
			{
				if (_SCPHeight != null)
					SCPRow.Height = _SCPHeight.Value;
			}
			else
			{
				// Hiding stores the current height and collapses the row to zero, and showing it
				// again puts the stored height back. For example, a row dragged to 350 returns at
				// 350.
				_SCPHeight = SCPRow.Height;
				SCPRow.Height = new GridLength(0);
			}
		}

		private void FilesVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue is bool && (bool)e.NewValue)
			{
				if (_FilesWidth != null)
					FilesColumn.Width = _FilesWidth.Value;
			}
			else
			{
				_FilesWidth = FilesColumn.Width;
				FilesColumn.Width = new GridLength(0);
			}
		}

		/// <summary>
		/// Sizes used the first time a panel is shown, before any hide has stored a real size.
		/// </summary>
		GridLength? _SCPHeight = new GridLength(200);
		GridLength? _FilesWidth = new GridLength(200);

		private void CancelTransfer(object sender, RoutedEventArgs e)
		{
			(((sender as FrameworkElement)?.DataContext) as SCPController.TransferObject)?.Cancel();
		}

		private void ListView_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				// Delete cancels every selected transfer. The selection is copied with ToArray
				// before any Cancel call runs.
				if (e.Key == Key.Delete)
					foreach (var xf in (sender as ListView).SelectedItems.OfType<SCPController.TransferObject>().ToArray())
						xf.Cancel();
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		private void RemoveCompleted_Click(object sender, RoutedEventArgs e)
		{
			(((sender as FrameworkElement)?.DataContext) as SCPController)?.RemoveCompleted();
		}

		/// <summary>
		/// When onlyFirst is set, the action runs only on the first selected transfer. Open,
		/// open-folder and copy-path use it, so a multiple selection does not open several windows.
		/// </summary>
		void RunForSelecterXfers(Action<SCPController.TransferObject> action, bool onlyFirst = false)
		{
			foreach (var xf in TransferList.SelectedItems.OfType<SCPController.TransferObject>().ToArray())
			{
				action(xf);
				if (onlyFirst)
					break;
			}
		}

		private void SelectedXfers_Cancel(object sender, RoutedEventArgs e)
		{
			RunForSelecterXfers(xf => xf.Cancel());
		}

		private void SelectedXfers_Retry(object sender, RoutedEventArgs e)
		{
			RunForSelecterXfers(xf => xf.Retry());
		}

		private void SelectedXfers_OpenLocal(object sender, RoutedEventArgs e)
		{
			RunForSelecterXfers((xf) => xf.OpenLocal(), true);
		}

		private void SelectedXfers_OpenFolder(object sender, RoutedEventArgs e)
		{
			RunForSelecterXfers((xf) => xf.OpenFolder(), true);
		}

		private void SelectedXfers_CopyLocalPath(object sender, RoutedEventArgs e)
		{
			RunForSelecterXfers((xf) => xf.CopyLocalPath(), true);
		}

		private void TransferList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Both arguments go unused, which is why UpdateContextMenu can pass nulls. An empty
			// selection hides the whole menu.
			var transfers = TransferList.SelectedItems.OfType<SCPController.TransferObject>().ToArray();
			if (transfers.Length == 0)
				xferMenu.Visibility = Visibility.Collapsed;
			else
			{
				xferMenu.Visibility = Visibility.Visible;
				// Cancel is shown if any selected transfer is Pending or InProgress, and Retry if
				// any is in Error.
				cmdCancel.Visibility = transfers.FirstOrDefault(c => c.Status == TransferManager.TransferStatus.Pending || c.Status == TransferManager.TransferStatus.InProgress) != null ? Visibility.Visible : Visibility.Collapsed;
				cmdRetry.Visibility = transfers.FirstOrDefault(c => c.Status == TransferManager.TransferStatus.Error) != null ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public void UpdateContextMenu()
		{
			TransferList_SelectionChanged(null, null);
		}

		private void FileListControl_FileActionRequested(object sender, FileListControl.FileEventArgs e)
		{
			try
			{
				// Open creates an editor tab in the active session and Download runs a quick
				// download of that path. Other events are ignored.
				switch (e.Event)
				{
					case FileListControl.FileEvent.Open:
						Controller.MenuCommandHandlers.CreateNewEditorTab(Controller.ActiveSession, e.FullPath);
						break;
					case FileListControl.FileEvent.Download:
						Controller.MenuCommandHandlers.QuickDownload(e.FullPath);
						break;
				}
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		private void FileListControl_FocusRequested(object sender, EventArgs e)
		{
			if (sender is FileListControl)
				FocusManager.SetFocusedElement(this, (FileListControl)sender);
		}

		private void ManagePackages_Click(object sender, RoutedEventArgs e)
		{
			SessionWrapper session = Controller.ActiveSession;
			if (session == null)
				return;

			try
			{
				var window = new PackageManagerWindow(session) { Owner = this };
				ApplyTheme(window, Controller.Settings.Theme, ref window._ThemeDictionary);
				// The package window uses the saved theme from settings. Its command is first
				// typed into the current virtual terminal. If the tab is not one, or the terminal
				// refuses the command, a new plain terminal page runs it with echo turned on.
				if (window.ShowDialog() == true && window.CommandLine != null)
				{
					var editor = session.ActiveTab.EditorControl as VirtualTerminalControl;
					if (editor == null || !editor.ProcessBufferTypedCommand(window.CommandLine))
						session.CreateNewTerminalPage(false, new InitialCommand(window.CommandLine, true));
				}
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			// The intercepts below apply only when the active tab's editor is a
			// VirtualTerminalControl. Otherwise the key goes straight to base.
			var intTerminal = Controller.ActiveSession?.ActiveTab?.EditorControl as VirtualTerminalControl;
			if (intTerminal != null)
			{
				// WPF reports F10 as a system key. It is passed on as a WinForms F10 so the
				// terminal sees it instead of the window menu.
				if (e.Key == Key.System && e.SystemKey == Key.F10)
				{
					e.Handled = true;
					intTerminal?.PushKeyAndHandlers(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.F10));
				}
				if (e.Key == Key.System && e.SystemKey != Key.LeftAlt && e.SystemKey != Key.LeftShift)
				{
					char ch = '\0';
					// The Key enum values for A to Z and for D0 to D9 are contiguous. For example,
					// Alt+C gives delta 2, which is 'c', and Alt+5 gives '5'. Any other key, F10
					// included, leaves ch at zero and is not tried as a hotkey.
					if (e.SystemKey >= Key.A && e.SystemKey <= Key.Z)					
					{
						var delta = e.SystemKey - Key.A;
						ch = (char)('a' + delta);
					}
					else if (e.SystemKey >= Key.D0 && e.SystemKey <= Key.D9)
					{
						var delta = e.SystemKey - Key.D0;
						ch = (char)('0' + delta);
					}
					// A hotkey that the terminal accepts is marked handled and skips base
					// processing.
					if (ch != 0 && intTerminal?.ProcessHotKey(ch) == true)
					{
						e.Handled = true;
						return;
					}
				}
			}
			base.OnPreviewKeyDown(e);
		}
	}
}
