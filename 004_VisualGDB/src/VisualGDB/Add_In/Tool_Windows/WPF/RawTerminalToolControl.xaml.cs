/*
 * Hosts a device terminal in a WPF tool window. The terminal's WinForms control sits inside
 * winFormsHost, and the controller is the DataContext, so the bound UI and the click handlers act
 * on it. The nested AuxiliaryControllerImpl holds the COM-port picker, the serial-settings popup
 * and the target reset sequence. Initialize supplies the settings, the project settings and the
 * reset sequence. Edits made through the popups, combo boxes and reconnect cancel are persisted by
 * SaveSettingsIfApplicable. Whether disabling the window or a new load disconnects depends on
 * KeepOpenAfterExit.
 */
using Dravidor.GUI.WPF.Controls.Basic;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using VisualTTY.DeviceTerminal;
using static VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial;
using BSPEngine;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	public partial class RawTerminalToolControl : UserControl, IToolWindowBase, IWpfToolWindowWithFontCallbacks
	{
		/// <summary>
		/// The one terminal controller for this control; all UI commands and the auxiliary
		/// controller go through it.
		/// </summary>
		readonly DeviceTerminalController _Controller = new DeviceTerminalController();
		/// <summary>
		/// Null until Initialize runs; while null, SaveSettingsIfApplicable persists nothing.
		/// </summary>
		VisualGDBProjectSettings2 _ProjectSettings;
		/// <summary>
		/// Taken from DeviceTerminalSettingsEx in Initialize and false for any other settings type;
		/// when true, window disabling and load start leave the connection open.
		/// </summary>
		bool _KeepOpenAfterExit;

		public AuxiliaryControllerImpl AuxiliaryController { get; }

		/// <summary>
		/// The device terminal that the control shows (the portable window's InnerController).
		/// </summary>
		public DeviceTerminalController Controller => _Controller;

		public int[] SuggestedBaudRates => AppHost.SuggestedBaudRates;

		public RawTerminalToolControl()
		{
			AuxiliaryController = new AuxiliaryControllerImpl(_Controller);
			InitializeComponent();
			Unloaded += RawTerminalToolControl_Unloaded;
			DataContext = _Controller;
			_Controller.PropertyChanged += _Controller_PropertyChanged;
			_Controller.Exception += _Controller_Exception;
			_Controller.FocusInputField += _Controller_FocusInputField;
			// Hosts the initial terminal control; later replacements are handled in
			// _Controller_PropertyChanged, which also moves the right-click hook.
			winFormsHost.Child = _Controller.TerminalControl;
			_Controller.TerminalControl.MouseClick += Ctl_MouseClick;
		}

		/// <summary>
		/// Focuses the hex input and puts the caret after the last character with nothing selected,
		/// so typing appends.
		/// </summary>
		private void _Controller_FocusInputField(object sender, EventArgs e)
		{
			txtHexInput.Focus();
			txtHexInput.SelectionStart = txtHexInput.Text.Length;
			txtHexInput.SelectionLength = 0;
		}

		private void _Controller_Exception(object sender, DeviceTerminalController.ExceptionEventArgs e)
		{
			Dialogs2.ShowError(e.Exception);
			e.Handled = true;
		}

		/// <summary>
		/// When the controller swaps its TerminalControl, the old control is unhooked from
		/// Ctl_MouseClick before the new one is hosted and hooked.
		/// </summary>
		private void _Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(DeviceTerminalController.TerminalControl))
			{
				var ctl = _Controller.TerminalControl;
				var oldCtl = winFormsHost.Child;
				if (oldCtl != null)
					oldCtl.MouseClick -= Ctl_MouseClick;

				winFormsHost.Child = ctl;
				ctl.MouseClick += Ctl_MouseClick;
			}
			else if (e.PropertyName == nameof(DeviceTerminalController.ConnectionState) && _Controller.ConnectionState == ConnectionStateEnum.Connected)
			{
				// Focus is deferred to ContextIdle so pending dispatcher work runs first; the null
				// checks cover a host or child that is gone by then.
				Dispatcher.BeginInvoke(new Action(() => winFormsHost?.Child?.Focus()), DispatcherPriority.ContextIdle);
			}
		}

		/// <summary>
		/// Right-clicks land on the WinForms control, so the host's WPF ContextMenu is opened here;
		/// nothing happens if none is assigned.
		/// </summary>
		private void Ctl_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				ContextMenu menu = winFormsHost.ContextMenu;
				if (menu != null)
					menu.IsOpen = true;
			}
		}

		/// <summary>
		/// Applies settings to the controller, reads KeepOpenAfterExit and the global scrollbar and
		/// time-label options, then raises TitleChanged with the controller's connection name and
		/// hands the reset sequence to the auxiliary controller.
		/// </summary>
		public void Initialize(DeviceTerminalSettings settings, VisualGDBProjectSettings2 projectSettings, string boardResetSequence, IVariableExpander expander)
		{
			_Controller.AttachVariableExpander(expander);
			_Controller.ApplySettings(settings);
			_KeepOpenAfterExit = (settings as DeviceTerminalSettingsEx)?.KeepOpenAfterExit ?? false;
			_Controller.ShowVerticalScrollbar = AppHost.ActionRunner.Settings.Common.GUI.ShowVerticalScrollBarInRawTerminal;
			_Controller.TimingLabelFormat = AppHost.ActionRunner.Settings.Common.GUI.RawTerminalTimeLabelFormat;
			_ProjectSettings = projectSettings;
			TitleChanged?.Invoke(this, new TitleChangedEventArgs() { NewText = _Controller.ConnectionName });
			AuxiliaryController.AttachResetSequence(boardResetSequence);
		}
		/// <summary>
		/// View-model for the toolbar extras: COM-port list and selection, serial-settings popup,
		/// scrollbar option and target reset, all acting on the controller given to the
		/// constructor.
		/// </summary>
		public class AuxiliaryControllerImpl : ObservableBase
		{
			public ObservableCollection<COMPortWrapper> COMPorts { get; } = new ObservableCollection<COMPortWrapper>();
			COMPortWrapper _SelectedCOMPort;

			public COMPortWrapper SelectedCOMPort
			{
				get { return _SelectedCOMPort; }
				set
				{
					if (_SelectedCOMPort == value)
						return;
					_SelectedCOMPort = value;
					OnPropertyChanged(nameof(SelectedCOMPort));
				}
			}

			/// <summary>
			/// Kept equal to COMPorts.Count &gt; 0 by the CollectionChanged handler set up in the
			/// constructor.
			/// </summary>
			bool _HasCOMPorts;
			public bool HasCOMPorts
			{
				get { return _HasCOMPorts; }
				set
				{
					if (_HasCOMPorts == value)
						return;
					_HasCOMPorts = value;
					OnPropertyChanged(nameof(HasCOMPorts));
				}
			}

			/// <summary>
			/// Backed by the global GUI settings, so a change is saved at once and also pushed to
			/// the controller; setting the current value does nothing.
			/// </summary>
			public bool ShowVerticalScrollBar
			{
				get { return AppHost.ActionRunner.Settings.Common.GUI.ShowVerticalScrollBarInRawTerminal; }
				set
				{
					if (value == ShowVerticalScrollBar)
						return;
					AppHost.ActionRunner.Settings.Common.GUI.ShowVerticalScrollBarInRawTerminal = value;
					AppHost.ActionRunner.Settings.Save();
					OnPropertyChanged(nameof(ShowVerticalScrollBar));
					_BaseController.ShowVerticalScrollbar = value;
				}
			}

			private readonly DeviceTerminalController _BaseController;
			/// <summary>
			/// Fires every 500 ms, but is enabled only while the COM-port popup is open.
			/// </summary>
			DispatcherTimer _COMPortListRefreshTimer;

			public AuxiliaryControllerImpl(DeviceTerminalController baseController)
			{
				_BaseController = baseController;
				_COMPortListRefreshTimer = new DispatcherTimer();
				_COMPortListRefreshTimer.Interval = TimeSpan.FromMilliseconds(500);
				_COMPortListRefreshTimer.Tick += _Timer_Tick;
				COMPorts.CollectionChanged += (s, e) => HasCOMPorts = COMPorts.Count > 0;
			}

			/// <summary>
			/// Refreshes the port list, then, while the timer is enabled, reselects the entry whose
			/// port equals the controller's port ignoring case; e.g. controller "com3" selects the
			/// "COM3" entry. If none matches, SelectedCOMPort becomes null.
			/// </summary>
			private void _Timer_Tick(object sender, EventArgs e)
			{
				COMPorts.UpdateCOMPortCollection(false);
				if (_COMPortListRefreshTimer.IsEnabled)
				{
					var lowerPort = _BaseController.COMPortName?.ToLower();
					SelectedCOMPort = COMPorts.FirstOrDefault(c => (c.Port.Port?.ToLower() == lowerPort));
				}
			}

			Popup _Popup;
			/// <summary>
			/// Remembers the popup so a selection can close it; opening also runs one refresh at
			/// once instead of waiting 500 ms.
			/// </summary>
			public void OnCOMPortPopupStateChanged(Popup popup, bool opened)
			{
				_Popup = popup;
				_COMPortListRefreshTimer.IsEnabled = opened;
				if (opened)
					_Timer_Tick(this, EventArgs.Empty);
			}

			/// <summary>
			/// Stops the refresh, closes the remembered popup and passes the chosen port name (null
			/// for a null wrapper) to the controller.
			/// </summary>
			public void OnCOMPortSelectedInPopup(COMPortWrapper wrp)
			{
				_COMPortListRefreshTimer.IsEnabled = false;
				if (_Popup != null)
					_Popup.IsOpen = false;
				_BaseController.ChangeCOMPort(wrp?.Port.Port);
			}

			AdvancedSerialPortSettings _COMPortSettings;

			public AdvancedSerialPortSettings COMPortSettings
			{
				get { return _COMPortSettings; }
				set
				{
					_COMPortSettings = value;
					OnPropertyChanged(nameof(COMPortSettings));
				}
			}

			string _OriginalCOMPortSettings;

			/// <summary>
			/// On open, records the controller's settings as XML and exposes them for editing and
			/// returns true. On close, compares the current settings' XML with that snapshot; a
			/// null on either side is serialized as a default AdvancedSerialPortSettings. Returns
			/// false if unchanged, otherwise reconnects and returns true.
			/// </summary>
			public bool OnSettingsPopupStateChanged(bool opened)
			{
				if (opened)
				{
					_OriginalCOMPortSettings = XmlTools.SaveObjectToString(_BaseController.COMPortSettings ?? new AdvancedSerialPortSettings());
					COMPortSettings = _BaseController.COMPortSettings;
					return true;
				}
				else
				{
					if (XmlTools.SaveObjectToString(COMPortSettings ?? new AdvancedSerialPortSettings()) == _OriginalCOMPortSettings)
						return false;

					_BaseController.Reconnect(true, 0);
					return true;
				}
			}

			/// <summary>
			/// Runs the ';'-separated reset sequence on the open serial stream: DTR, !DTR, RTS and
			/// !RTS set or clear the lines; WAIT:n sleeps n ms and makes n the new wait; an empty
			/// item or WAIT sleeps the current wait (100 ms at first); SEND: writes a quoted string
			/// as ASCII or else parsed hex bytes. E.g. "DTR;WAIT:50;!DTR;" sets DTR, sleeps 50,
			/// clears DTR, sleeps 50 again. The sleeps block the calling thread. An unknown command
			/// throws after earlier commands have already run.
			/// </summary>
			public void ResetTarget()
			{
				if (_BaseController.SerialPortStream == null)
					throw new Exception("Cannot reset target. No active serial connection found.");

				var ps = _BaseController.SerialPortStream;
				var resetSequence = _ResetSequence;

				if (resetSequence == null)
					throw new Exception("Cannot reset target. Reset sequence not defined.");

				Diagnostics2.Log.Info("Executing target reset sequence: " + resetSequence);

				int timeout = 100;
				foreach (var cmd in resetSequence.Split(';'))
				{
					switch (cmd)
					{
						case "DTR":
							ps.DtrEnable = true;
							break;
						case "!DTR":
							ps.DtrEnable = false;
							break;
						case "RTS":
							ps.RtsEnable = true;
							break;
						case "!RTS":
							ps.RtsEnable = false;
							break;
						default:
							if (cmd.StartsWith("WAIT:"))
								Thread.Sleep(timeout = Int32.Parse(cmd.Substring(5)));
							else if (cmd == null || cmd.Length == 0 || cmd == "WAIT")
								Thread.Sleep(timeout);
							else if (cmd.StartsWith("SEND:"))
							{
								string arg = cmd.Substring(5).Trim();
								byte[] data;
								if (arg.StartsWith("\""))
									data = System.Text.Encoding.ASCII.GetBytes(KeyValueSplitter.Unquote(arg));
								else
									data = DeviceTerminalController.ParseHexString(arg);
								ps.Write(data, 0, data.Length);
							}
							else
								throw new Exception("Invalid command in reset sequence: " + cmd);
							break;
					}
				}
			}

			/// <summary>
			/// False for a null or empty sequence.
			/// </summary>
			public bool CanResetTarget => !string.IsNullOrEmpty(_ResetSequence);

			string _ResetSequence;
			object _ResetDelay;

			/// <summary>
			/// Raises the change for CanResetTarget so bound reset controls update.
			/// </summary>
			internal void AttachResetSequence(string boardResetSequence)
			{
				_ResetSequence = boardResetSequence;
				OnPropertyChanged(nameof(CanResetTarget));
			}
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;
		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowActivating()
		{
		}

		/// <summary>
		/// Unlike the other Disconnect calls here, this passes the control's Dispatcher rather than
		/// null.
		/// </summary>
		public void OnWindowDisablingFromArbitraryThread()
		{
			if (!_KeepOpenAfterExit)
				_Controller.Disconnect(null, Dispatcher);
		}

		/// <summary>
		/// Disconnects only when a load starts and KeepOpenAfterExit is off; clearing the flag does
		/// nothing.
		/// </summary>
		public void SetLoadInProgressStatus(bool loadInProgress)
		{
			if (loadInProgress && !_KeepOpenAfterExit)
				_Controller.Disconnect(null, null);
		}

		public bool Disconnect(string comPortFilter)
		{
			return _Controller.Disconnect(comPortFilter, null);
		}

		private void RawTerminalToolControl_Unloaded(object sender, RoutedEventArgs e)
		{
		}

		private void Disconnect_Click(object sender, RoutedEventArgs e)
		{
			_Controller.Disconnect(null, null);
		}

		private void ClearContents_Click(object sender, RoutedEventArgs e)
		{
			_Controller.ResetContents();
		}

		private void Reconnect_Click(object sender, RoutedEventArgs e)
		{
			_Controller.Reconnect(true, 0);
		}

		private void SendFile_Click(object sender, RoutedEventArgs e)
		{
			_Controller.SendInputFromFile();
		}

		private void SaveOutput_Click(object sender, RoutedEventArgs e)
		{
			_Controller.SaveOutput();
		}

		/// <summary>
		/// Single-character input the controller rejects for hex entry is swallowed; input of any
		/// other length passes unfiltered.
		/// </summary>
		private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (e.Text.Length == 1 && _Controller.ShouldIgnoreHexCharacter(e.Text[0]))
				e.Handled = true;
		}

		private void TextBox_TextInput(object sender, TextCompositionEventArgs e)
		{
		}

		private void SendHexInput(object sender, RoutedEventArgs e)
		{
			_Controller.SendHexInput();
		}

		private void txtHexInput_PreviewKeyDown(object sender, KeyEventArgs e)
		{

		}

		/// <summary>
		/// Return sends the hex input and is marked handled, so the text box does not process the
		/// key.
		/// </summary>
		private void txtHexInput_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return)
			{
				e.Handled = true;
				_Controller.SendHexInput();
			}
		}

		private void COMPortPopupOpened(object sender, EventArgs e)
		{
			AuxiliaryController.OnCOMPortPopupStateChanged(sender as Popup, true);
		}

		/// <summary>
		/// Saving on close persists any port picked while the popup was open.
		/// </summary>
		private void COMPortPopupClosed(object sender, EventArgs e)
		{
			AuxiliaryController.OnCOMPortPopupStateChanged(sender as Popup, false);
			SaveSettingsIfApplicable();
		}

		/// <summary>
		/// The clicked element's DataContext identifies the port; clicks on elements without a
		/// COMPortWrapper context are ignored.
		/// </summary>
		private void ListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if ((e.OriginalSource as FrameworkElement)?.DataContext is COMPortWrapper wrp)
				AuxiliaryController.OnCOMPortSelectedInPopup(wrp);
		}

		private void COMSettingsPopupOpened(object sender, EventArgs e)
		{
			AuxiliaryController.OnSettingsPopupStateChanged(true);
		}

		/// <summary>
		/// Saves only when the settings changed and a reconnect was issued.
		/// </summary>
		private void COMSettingsPopupClosed(object sender, EventArgs e)
		{
			if (AuxiliaryController.OnSettingsPopupStateChanged(false))
				SaveSettingsIfApplicable();
		}

		/// <summary>
		/// A .vgdbsettings file is saved directly; for any other file name, the active session's
		/// connection for that name is asked to reload its remote settings, and nothing happens if
		/// there is no session or connection. Failures are logged, not shown.
		/// </summary>
		private void SaveSettingsIfApplicable()
		{
			try
			{
				if (_ProjectSettings != null)
				{
					if (_ProjectSettings.SavedFileName.EndsWith(".vgdbsettings", System.StringComparison.InvariantCultureIgnoreCase))
						_ProjectSettings.SaveOrThrow();
					else
						AppHost.ActionRunner.ActiveSession?.TryGetConnection(_ProjectSettings.SavedFileName)?.ReloadRemoteSettingsNow();
				}
			}
			catch(Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to save updated raw terminal settings");
			}
		}

		private void OnSettingsChanged(object sender, RoutedEventArgs e)
		{
			SaveSettingsIfApplicable();
		}

		private void CopyAll_Click(object sender, RoutedEventArgs e)
		{
			_Controller.CopyAll();
		}

		private void Paste_Click(object sender, RoutedEventArgs e)
		{
			_Controller.Paste();
		}

		public void Reconnect()
		{
			_Controller.Reconnect(true, 0);
		}

		public void OnToolWindowClosed()
		{
			_Controller.Disconnect(null, null);
		}

		/// <summary>
		/// Commits the combo box text to its bound source before saving, so the save sees the
		/// selected value.
		/// </summary>
		private void ComboBox_DropDownClosed(object sender, EventArgs e)
		{
			(sender as ComboBox).GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
			SaveSettingsIfApplicable();
		}

		/// <summary>
		/// Turns off automatic reconnection in the controller's settings and saves that change.
		/// </summary>
		private void CancelReconnect_Click(object sender, RoutedEventArgs e)
		{
			_Controller.Settings.ReconnectAutomatically = false;
			OnSettingsChanged(sender, e);
		}

		/// <summary>
		/// Errors from an invalid or unavailable reset sequence are shown as a dialog.
		/// </summary>
		private void ResetTarget_Click(object sender, RoutedEventArgs e)
		{
			try { AuxiliaryController.ResetTarget(); }
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		/// <summary>
		/// The command-window font is applied only if the reader supplies one and the global
		/// UseCommandWindowFont option is on.
		/// </summary>
		public void ApplyVisualSettings(GalleRio.CppEngine.IFontsAndColorsReader codeVisualSettingsProvider)
		{
			GalleRio.CppEngine.CodeVisualSettings visualSettings = codeVisualSettingsProvider.GetCodeVisualSettings();
			if (visualSettings.CommandWindowFont != null && AppHost.ActionRunner.Settings.Common.GUI.UseCommandWindowFont)
				_Controller.ApplyFont(visualSettings.CommandWindowFont);
		}
	}
}
