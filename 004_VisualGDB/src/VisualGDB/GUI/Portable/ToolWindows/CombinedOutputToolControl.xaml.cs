/*
 * A WPF tool window that shows any one of a ConsoleManager's output consoles in a single hosted
 * WinForms console control. The nested ControllerImpl holds the state the XAML binds to: the
 * manager, the selected console entry, pause and line-ending flags and a memory-use warning. When
 * the manager reports a new best console, the controller reselects and raises
 * WindowActivationRequested, which the control exposes as ActivateRequested. A LifetimeBasedTimer
 * set in the constructor calls CheckMemoryUse, which warns about a console whose stored output
 * passes the configured threshold. Button handlers pass their work to the console control or the
 * controller and show any exception in a dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using VisualGDB.Common_GUI.WPF;
using MeldeTia.Tools;
using System.Windows.Forms.Integration;
using Microsoft.Win32;
using VisualGDB.Add_In;
using Dravidor.GUI.WPF.Controls;
using Dravidor.GUI.WPF.Dialogs;
using GalleRio.GUI;
using VisualGDB.Add_In.Tool_Windows.WPF;
using GardaTec;
using Dravidor.GUI.WPF;

namespace VisualGDB.GUI.Portable.ToolWindows
{
	/// <summary>
	/// Interaction logic for CombinedOutputToolControl.xaml
	/// </summary>
	public partial class CombinedOutputToolControl : UserControl, IToolWindowBase, IWpfToolWindowWithFontCallbacks, IActivationSource<ConsoleActivationReason>
	{
		/// <summary>
		/// The window's model; it owns the console control and switches which console buffer that
		/// control shows.
		/// </summary>
		public class ControllerImpl : ObservableBase, IPortableToolWindow
		{
			/// <summary>
			/// Raised when the manager's best console becomes selected and when a memory warning
			/// first appears; the control's ActivateRequested adds and removes handlers here.
			/// </summary>
			public event Action<ConsoleActivationReason> WindowActivationRequested;
			ProgramConsoleControl _ConsoleControl;
			/// <summary>
			/// A default entry, with the default Type and no console buffer, stands for "nothing
			/// selected" throughout this class.
			/// </summary>
			ConsoleManager.ConsoleEntry _SelectedConsole;
			ConsoleManager _ConsoleManager;
			readonly CombinedOutputToolControl _Control;

			/// <summary>
			/// Stores only the console control; _Control stays null unless the two-argument
			/// constructor chains here.
			/// </summary>
			public ControllerImpl(ProgramConsoleControl console)
			{
				_ConsoleControl = console;
			}

			/// <summary>
			/// The model that the package's combined output window hosts: makes the control (with
			/// its console) and shows the consoles of the manager. The services are the package's.
			/// </summary>
			public ControllerImpl(ServiceContainer services, ConsoleManager consoleManager)
				: this(new ProgramConsoleControl())
			{
				// The control's constructor reads ConsoleControl, which the chained constructor
				// has already set, so the control must be made after that and before
				// ConsoleManager is assigned.
				_Control = new CombinedOutputToolControl(this);
				ConsoleManager = consoleManager;
			}

			internal ProgramConsoleControl ConsoleControl => _ConsoleControl;

			public string Name => "VisualGDB Output";

			public object Control => _Control;

			/// <summary>
			/// The caption never changes.
			/// </summary>
			public event EventHandler TitleChanged { add { } remove { } }

			/// <summary>
			/// Set by the package: leaves the combined window for one window per output.
			/// </summary>
			public EventHandler MultiWindowModeRequested;

				/// <summary>
			/// A focused window gives the keyboard to the console, which passes typed text to the
			/// program.
			/// </summary>
			public void OnFocusStateChanged(FocusState newState)
			{
				if (newState == FocusState.Focused)
					_ConsoleControl.Focus();
			}

			public string ProductName => "VisualGDB";

			/// <summary>
			/// Null while no manager is attached, for example during a load.
			/// </summary>
			public ConsoleManager.ConsoleEntry[] AllConsoles => _ConsoleManager?.All;

			public ConsoleManager.ConsoleEntry SelectedConsole
			{
				get { return _SelectedConsole; }
				set
				{
					_SelectedConsole = value;
					OnPropertyChanged(nameof(SelectedConsole));
					// CommandLine is derived from the selected console, so its binding must be
					// refreshed too.
					OnPropertyChanged(nameof(CommandLine));
					// Points the console control at the entry's buffer; a default entry passes its
					// empty buffer.
					_ConsoleControl.SetBufferredConsole(value.State.Console, false, value.State.AccumulateWithTimestamps);
					_ConsoleControl.Focus();
				}
			}

			public ConsoleManager ConsoleManager
			{
				get => _ConsoleManager;
				set
				{
					// Reassigning the same manager does nothing, so its handler is never
					// subscribed twice.
					if (_ConsoleManager == value)
						return;

					if (_ConsoleManager != null)
						_ConsoleManager.BestConsoleChanged -= OnBestConsoleChanged;

					// Clears the selection before the swap so the console control lets go of the
					// old manager's buffer.
					SelectedConsole = default;
					_ConsoleManager = value;

					if (_ConsoleManager != null)
						_ConsoleManager.BestConsoleChanged += OnBestConsoleChanged;

					OnPropertyChanged(nameof(ConsoleManager));
					OnPropertyChanged(nameof(AllConsoles));
					OnPropertyChanged(nameof(HasNoOutput));

					// The selection is now default, so this picks the new manager's first console,
					// or default if it has none.
					UpdateConsoleList();
				}
			}

			/// <summary>
			/// With no manager the window counts as having no output.
			/// </summary>
			public bool HasNoOutput => ConsoleManager?.HasNoOutput ?? true;

			public bool Paused
			{
				get { return _ConsoleControl.Paused; }
				set
				{
					_ConsoleControl.Paused = value;
					OnPropertyChanged(nameof(Paused));
				}
			}

			MemoryUseWarningImpl _MemoryUseWarning;

			public MemoryUseWarningImpl MemoryUseWarning
			{
				get => _MemoryUseWarning;
				private set
				{
					_MemoryUseWarning = value;
					OnPropertyChanged(nameof(MemoryUseWarning));
				}
			}

			/// <summary>
			/// The bound warning for one console; Message reads the live memory use, so
			/// UpdateMessage only has to re-raise it.
			/// </summary>
			public class MemoryUseWarningImpl : ObservableBase
			{
				ConsoleManager.ConsoleEntry _Console;
				public MemoryUseWarningImpl(ConsoleManager.ConsoleEntry console) { _Console = console; }
				public ConsoleBuffer Console => _Console.State.Console;
				/// <summary>
				/// Returns null for an entry without a buffer; CheckMemoryUse uses this to clear
				/// the warning when no console is over the limit.
				/// </summary>
				public static MemoryUseWarningImpl FromConsole(ConsoleManager.ConsoleEntry console)
				{
					if (console.State.Console == null)
						return null;

					return new MemoryUseWarningImpl(console);
				}

				public string Message => $"Stored output from {_Console} is using {KeyValueSplitter.FormatSize(_Console.State.Console.MemoryUse, true)} of RAM";
				public void UpdateMessage() => OnPropertyChanged(nameof(Message));
			}

			/// <summary>
			/// Null unless the selected buffer is a CommandLineConsole.
			/// </summary>
			public ZalmeZa.Commands.CommandLineAction CommandLine => (_SelectedConsole.State.Console as CommandLineConsole)?.LaunchedProgram;

			public bool UseBlackAndWhiteColors
			{
				// Stored in the shared settings and saved at once; the control listens for this
				// property and reapplies its colors.
				get { return AppHost.ActionRunner.Settings.Common.GUI.UseBlackWhiteConsoleColorScheme; }
				set
				{
					AppHost.ActionRunner.Settings.Common.GUI.UseBlackWhiteConsoleColorScheme = value;
					AppHost.ActionRunner.Settings.Save();

					OnPropertyChanged(nameof(UseBlackAndWhiteColors));
				}
			}

			public bool TreatLFAsCRLF
			{
				get { return _ConsoleControl.TreatLFAsCRLF; }
				set
				{
					_ConsoleControl.TreatLFAsCRLF = value;
					OnPropertyChanged(nameof(TreatLFAsCRLF));
				}
			}

			private void OnBestConsoleChanged(ConsoleManager.ConsoleType type, ConsoleHandle state)
			{
				// None is mapped to null so UpdateConsoleList only keeps or repairs the current
				// selection instead of picking a type.
				ConsoleManager.ConsoleType? explicitNewSelection = type;
				if (type == ConsoleManager.ConsoleType.None)
					explicitNewSelection = null;
				UpdateConsoleList(explicitNewSelection);
			}

			void UpdateConsoleList(ConsoleManager.ConsoleType? explicitNewSelection = null)
			{
				var oldSelection = _SelectedConsole;
				OnPropertyChanged(nameof(AllConsoles));
				OnPropertyChanged(nameof(HasNoOutput));

				if (explicitNewSelection != null)
				{
					// A candidate without a buffer (no console of that type) falls through to the
					// keep-or-repair step below.
					ConsoleManager.ConsoleEntry candidate = AllConsoles.FirstOrDefault(c => c.Type == explicitNewSelection.Value);
					if (candidate.State.Console != null)
					{
						SelectedConsole = candidate;
						WindowActivationRequested?.Invoke(ConsoleActivationReason.ConsoleChanged);
						return;
					}
				}

				// An existing selection that is still in the list is kept; otherwise the first
				// console is taken. Example: if the selected entry vanished and the list is now
				// [A, B], A becomes selected.
				if (oldSelection.Type == default(ConsoleManager.ConsoleType) || !AllConsoles.Contains(oldSelection))
					SelectedConsole = AllConsoles?.FirstOrDefault() ?? default;
			}

			public void CheckMemoryUse()
			{
				// A setting that does not parse, or parses to zero or less, turns the check off.
				var thresh = KeyValueSplitter.ParseSize(AppHost.ActionRunner.Settings.Common.GUI.ConsoleMemoryUseThreshold) ?? 0;
				if (thresh <= 0)
					return;

				// Takes the first console in list order whose memory use is above the threshold:
				// with threshold 1000 and consoles using 400 and 1500, the second one is chosen.
				ConsoleManager.ConsoleEntry biggestConsoleWarning = new ConsoleManager.ConsoleEntry();
				foreach (var c in AllConsoles.EnsureNotNull())
				{
					if ((c.State.Console?.MemoryUse ?? 0) > (long)thresh)
					{
						biggestConsoleWarning = c;
						break;
					}
				}

				// Records whether a warning already existed, so activation is requested only when
				// a warning newly appears, not on every check.
				var wasUnexpected = this.MemoryUseWarning != null;
				// A different console (or none, giving null) replaces the warning; the same
				// console just refreshes the message text.
				if (biggestConsoleWarning.State.Console != MemoryUseWarning?.Console)
					MemoryUseWarning = MemoryUseWarningImpl.FromConsole(biggestConsoleWarning);
				else
					MemoryUseWarning?.UpdateMessage();

				if (!wasUnexpected && MemoryUseWarning != null)
					WindowActivationRequested?.Invoke(ConsoleActivationReason.MemoryWarningTriggered);
			}

			public void ResetOverflowingConsole()
			{
				// Deletes the warned console's buffer, then rechecks so the warning clears or
				// moves to the next console over the limit.
				MemoryUseWarning?.Console?.DeleteAndStopTracking();
				CheckMemoryUse();
			}

			public void ConfigureMemoryLimits()
			{
				var result = StringInputWindow.Run("Set console line limit", "Please enter the maximum number of lines that will be remembered by the console windows", "Number of lines:", "4K");
				// Cancelling the prompt changes nothing.
				if (result == null)
					return;
				var parsed = KeyValueSplitter.ParseSize(result);
				if (parsed == null)
					throw new Exception("Invalid number: " + result);

				var value = (int)parsed.Value;
				AppHost.ActionRunner.Settings.Common.GUI.MaxLogLines = value;
				AppHost.ActionRunner.Settings.Save();

				// Applies the new limit to every buffer the manager holds, not only the one on
				// screen.
				foreach (var c in AllConsoles.EnsureNotNull())
					c.State.Console.MaximumLines = value;

				var sel = SelectedConsole;
				// Running the setter twice detaches the console control from the buffer and
				// attaches it again.
				SelectedConsole = default;
				SelectedConsole = sel;
			}
		}

		public ControllerImpl Controller { get; }

		readonly ProgramConsoleControl programConsoleControl1;

		public CombinedOutputToolControl(ControllerImpl controller)
		{
			// The controller is set before InitializeComponent because the XAML DataContext
			// binds to Controller; it owns the console that the control shows.
			Controller = controller;
			programConsoleControl1 = controller.ConsoleControl;

			InitializeComponent();

			// The console is a WinForms control, so it is placed inside the XAML's
			// WindowsFormsHost.
			winformsHost.Child = programConsoleControl1;
			LifetimeBasedTimer.Set(this, 5000, () => Controller.CheckMemoryUse());
			// Passing null makes ApplyVisualSettings reuse the last stored provider.
			Controller.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Controller.UseBlackAndWhiteColors)) ApplyVisualSettings(null);};
		}

		/// <summary>
		/// Selects the first console of the requested type unless one of that type is already
		/// shown, then returns the console control's text; throws if the manager has no buffer of
		/// that type.
		/// </summary>
		public string ActivateTerminalAndGetAllText(ConsoleManager.ConsoleType type)
		{
			if (Controller.SelectedConsole.Type != type)
			{
				var console = Controller.AllConsoles.FirstOrDefault(c => c.Type == type);
				if (console.State.Console == null)
					throw new Exception("Could not find any consoles of type " + type.ToString());

				Controller.SelectedConsole = console;
			}

			return programConsoleControl1.Text;
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;
		public event Action<ConsoleActivationReason> ActivateRequested
		{
			add { Controller.WindowActivationRequested += value; }
			remove { Controller.WindowActivationRequested -= value; }
		}

		/// <summary>
		/// A null provider falls back to the one stored earlier, a non-null one replaces it, and
		/// with neither nothing is changed.
		/// </summary>
		public void ApplyVisualSettings(GalleRio.CppEngine.IFontsAndColorsReader codeVisualSettingsProvider)
		{
			if (codeVisualSettingsProvider == null)
				codeVisualSettingsProvider = _Provider; //We might have lost it in the meantime while handling the settings change event
			if (codeVisualSettingsProvider != null)
				_Provider = codeVisualSettingsProvider;
			if (codeVisualSettingsProvider == null)
				return;

			var settings = codeVisualSettingsProvider.GetCodeVisualSettings();

			// The black-and-white scheme overrides the editor's colors.
			if (AppHost.ActionRunner.Settings.Common.GUI.UseBlackWhiteConsoleColorScheme)
			{
				programConsoleControl1.BackColor = System.Drawing.Color.Black;
				programConsoleControl1.ForeColor = System.Drawing.Color.White;
			}
			else
			{
				programConsoleControl1.BackColor = settings.TextEditorBackground;
				programConsoleControl1.ForeColor = settings.NormalText;
			}
			
			// The font changes only when the editor supplies one and the setting allows it;
			// otherwise the current font stays.
			if (settings.CommandWindowFont != null && AppHost.ActionRunner.Settings.Common.GUI.UseCommandWindowFont)
				programConsoleControl1.Font = settings.CommandWindowFont;
		}

		GalleRio.CppEngine.IFontsAndColorsReader _Provider;

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowActivating()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
			// Starting a load detaches the manager; a new one arrives through
			// AttachConsoleManager.
			if (loadInProgress)
				Controller.ConsoleManager = null;
		}

		public void AttachConsoleManager(ConsoleManager consoleManager)
		{
			Controller.ConsoleManager = consoleManager;
		}

		private void ClearOutput_Click(object sender, RoutedEventArgs e)
		{
			// Clears only the buffer shown at the moment.
			programConsoleControl1.Buffer.DeleteBufferAndBackup();
		}

		private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
		{
			programConsoleControl1.CopyAll();
		}

		private void Paste_Click(object sender, RoutedEventArgs e)
		{
			programConsoleControl1.PasteToConnectedProcess();
		}

		private void SaveToFile_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var dlg = new SaveFileDialog() { Title = "Save Output to File", Filter = "Text files|*.txt" };
				if (dlg.ShowDialog() != true)
					return;

				// Writes the selected buffer's full text, not only what the control displays.
				File.WriteAllText(dlg.FileName, Controller.SelectedConsole.State.Console.AllText);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowException(ex);
			}
		}

		private void ExportBatchFile_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// CommandLine is null when the selected console was not started from a command
				// line; it is passed on as it is.
				BatchFileExporter.Export(Controller.CommandLine, null);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowException(ex);
			}
		}

		private void SwitchToMultiWindowMode_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!Dialogs2.AskYesNo("This will disable the combined output window and will show each output in its own separate tool window. Proceed?"))
					return;

				Controller.MultiWindowModeRequested?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowException(ex);
			}
		}

		private void ManageToolWindows_Click(object sender, RoutedEventArgs e)
		{
			ToolWindowManagerWindow.Run(AppHost.ActionRunner.ActiveSession?.ActiveHost, typeof(ConsoleActivationReason));
		}

		private void ResetConsole_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Controller.ResetOverflowingConsole();
			}
			catch (Exception ex)
			{
				Dialogs2.ShowException(ex);
			}
		}

		private void ConfigureLimits_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Controller.ConfigureMemoryLimits();
			}
			catch (Exception ex)
			{
				Dialogs2.ShowException(ex);
			}
		}
	}
}
