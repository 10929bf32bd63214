/*
 * Hosts the debugger console tool window, where the user sends commands to a running GDB or LLDB
 * session, watches its log, searches the log and opens related tools. ModelImpl is the view model:
 * the XAML handlers on GDBSessionToolControl forward to its Handle* methods, and
 * SetSessionWrapperFromGUIThread attaches or detaches the current session. Typed lines go through
 * HandleLineSent, which may turn them into a queued signal, a recorded resume command or a memory
 * check. Otherwise they run on a background thread through DoExecuteCLICommand. Session output
 * arrives on worker threads and is fed to LogModel via HandleGDBLineFromWorkerThread. Long
 * operations run on their own threads and return results to the UI thread through AppHost.Invoke
 * or the cross-thread invoker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Legacy;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;
using Dravidor.ObjectSystem.Keyboard;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.Portable.Debugging.Models;
using VisualGDB.WPF;
using VisualGDB.WPF.Licensing;
using VisualGDB.Add_In;
using GardaTec;

namespace VisualGDB.GUI.Portable.Debugging
{
    /// <summary>
    /// Interaction logic for GDBSessionToolControl.xaml
    /// </summary>
    public partial class GDBSessionToolControl : UserControl
    {
	    /// <summary>
	    /// Bindable per-session options; every member falls back to false or null when no
	    /// completion host was given, so the view can bind before a session exists.
	    /// </summary>
	    public class SessionSettingsWrapper : ObservableBase
		{
			GdbCompletionHost _Wrapper;
			public SessionSettingsWrapper(GdbCompletionHost wrapper)
			{
				_Wrapper = wrapper;
				// StepOverInterrupts and its hint depend on the connection state, so both are
				// re-announced whenever that state changes.
				if (wrapper != null)
					wrapper.ConnectionStatesChanged += (s, e) =>
					{
						OnPropertyChanged(nameof(StepOverInterrupts));
						OnPropertyChanged(nameof(StepOverInterruptsHint));
					};
			}

			public bool DisableDisassembly
			{
				get => _Wrapper?.Session?.DisassemblyDisabled ?? false;
				set
				{
					if (_Wrapper?.Session != null)
						_Wrapper.Session.DisassemblyDisabled = value;
				}
			}

			public bool StepOverInterrupts
			{
				get => _Wrapper?.StepOverInterrupts ?? false;
				set
				{
					if (_Wrapper != null)
						_Wrapper.StepOverInterrupts = value;
				}
			}

			public bool IsResetDeviceVisible => _Wrapper?.Context?.Configuration is MbedSettingsBase;

			/// <summary>
			/// Null hides the hint when the configuration has no step context; otherwise the
			/// context's own label is used, or the default text when that label is null.
			/// </summary>
			public string StepOverInterruptsHint
			{
				get
				{
					var context = _Wrapper?.Context?.Configuration?.StepContext;
					if (context == null)
						return null;
					return context.Label ?? "Suspend Interrupts while Stepping";
				}
			}

			public bool IsVerifyMemoryVisible => _Wrapper?.Context?.Configuration is MbedSettingsBase;
		}

		/// <summary>
		/// Shows a driver session's load state and acts as an ICommand whose parameter picks load,
		/// unload or reload.
		/// </summary>
		public class DriverControllerObject : INotifyPropertyChanged, ICommand
		{
			private readonly UiDispatcher _Invoker;
			private DriverSession _Session;

			public event EventHandler CanExecuteChanged;
			public event PropertyChangedEventHandler PropertyChanged;

			public DriverControllerObject(UiDispatcher invoker, DriverSession drv)
			{
				_Invoker = invoker;
				_Session = drv;
				// The driver event may fire on any thread; the handler stores the new state at
				// once and raises the change notifications on the UI dispatcher.
				drv.DriverEvent += Drv_DriverEvent;
				State = drv.DriverState;
			}

			public string DriverStateText
			{
				get
				{
					// Any state other than the three listed yields the fallback text below.
					switch (State)
					{
						case VisualGDB.Backend.DriverState.Loaded:
							return _Session.DriverName + " loaded";
						case VisualGDB.Backend.DriverState.Unloaded:
							return _Session.DriverName + " not loaded";
						case VisualGDB.Backend.DriverState.LoadedWithoutSymbols:
							return _Session.DriverName + " loaded (no symbols)";
					}

					return "Invalid driver state";
				}
			}

			public VisualGDB.Backend.DriverState State { get; private set; }

			public string DriverName => _Session.DriverName;

			private void Drv_DriverEvent(object session, DriverEventArgs args)
			{
				State = args.State;
				_Invoker.InvokeAsync(() =>
				{
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DriverStateText)));
				}, DispatchPriority.Normal);
			}

			public string LoadText => "Load " + DriverName;
			public string UnloadText => "Unload " + DriverName;
			public string ReloadText => "Reload " + DriverName;

			/// <summary>
			/// The parameter must be a DriverCommand, or the cast throws on the calling thread.
			/// </summary>
			public void Execute(object parameter)
			{
				var cmd = (VisualGDB.Backend.DriverCommand)parameter;
				// Driver operations run on a new thread so the UI stays responsive. The resulting
				// state change comes back through Drv_DriverEvent.
				new Thread(() =>
				{
					switch (cmd)
					{
						case VisualGDB.Backend.DriverCommand.Load:
							_Session.LoadDriver();
							break;
						case VisualGDB.Backend.DriverCommand.Unload:
							_Session.UnloadDriver();
							break;
						// Reload is an unload followed by a load, run in sequence on the same
						// thread.
						case VisualGDB.Backend.DriverCommand.Reload:
							_Session.UnloadDriver();
							_Session.LoadDriver();
							break;
					}
				}).Start();
			}

			/// <summary>
			/// Always returns true, so bound buttons stay enabled whatever the driver state.
			/// </summary>
			public bool CanExecute(object parameter)
			{
				return true;
			}
		}

		/// <summary>
		/// Search box state for the log. CaseInsensitive lives in the global settings and is saved
		/// on every change; the other fields belong to this instance only.
		/// </summary>
		public class SearchStateObject : ObservableBase
		{
			string _Text;
			bool _Enabled;
			bool _SearchUp;

			public bool CaseInsensitive
			{
				get { return AppHost.ActionRunner.Settings.Common.GDBSession.CaseInsensitiveSearchInGDBSession; }
				set
				{
					AppHost.ActionRunner.Settings.Common.GDBSession.CaseInsensitiveSearchInGDBSession = value;
					AppHost.ActionRunner.Settings.Save();
					OnPropertyChanged(nameof(CaseInsensitive));
				}
			}

			public string Text
			{
				get => _Text;
				set
				{
					_Text = value;
					OnPropertyChanged(nameof(Text));
				}
			}

			public bool Enabled
			{
				get => _Enabled;
				set
				{
					_Enabled = value;
					OnPropertyChanged(nameof(Enabled));
				}
			}

			public bool SearchUp
			{
				get => _SearchUp;
				set
				{
					_SearchUp = value;
					OnPropertyChanged(nameof(SearchUp));
				}
			}

			/// <summary>
			/// stateChanged is true when called because Enabled was toggled. Then an empty Text
			/// does nothing, so opening an empty search box starts no search. When disabled, null
			/// is passed instead of Text. Example: Text "foo" enabled gives Search("foo", SearchUp,
			/// CaseInsensitive); disabled gives Search(null, ...).
			/// </summary>
			public void Search(LogDocumentSearcher searchController, bool stateChanged = false)
			{
				if (stateChanged && string.IsNullOrEmpty(Text))
					return;

				searchController?.Search(Enabled ? Text : null, SearchUp, CaseInsensitive);
			}
		}

		/// <summary>
		/// View model behind the tool window. It owns the log model, search state, progress
		/// presenter and the current session wrapper, and supplies the window's title, keyboard
		/// preview and disposal.
		/// </summary>
		public class ModelImpl : PromptViewModelBase, GardaTec.IPortableToolWindowWithKeyboardPreview, GardaTec.IPortableToolWindow, ILineProvider, IDisposable, GardaTec.IToolWindowWithKeyboardPreview, GardaTec.IPortableToolWindow2
		{
			private SessionSettingsWrapper _SessionSettings;
			private DriverSession _DriverSession;

			/// <summary>
			/// Current session host, or null when no session is attached. Worker-thread methods
			/// copy it to a local first, because SetSessionWrapperFromGUIThread can replace it at
			/// any time.
			/// </summary>
			GdbCompletionHost _SessionWrapper;
			SearchStateObject _SearchState;

			public GdbConsoleModel LogModel { get; }
			readonly GDBSessionToolControl _Control;
			readonly PortableCrossThreadInvoker _Invoker;
			readonly GardaTec.IGenericIDEWithGUI _Ide;
			/// <summary>
			/// Identity token passed with user-typed commands to ExecuteWithData and to
			/// ParseRecord, so both receive the same object for those records.
			/// </summary>
			object _UserCommandCookie = new object();

			bool _SendButtonEnabled = true;

			public string Name { get; private set; } = "GDB Session";


			/// <summary>
			/// The control is created first and receives this model. Then the log, search state and
			/// progress presenter are built, and the debugger lifecycle hook is added. The update
			/// check then starts on its own thread.
			/// </summary>
			public ModelImpl(ServiceContainer node, GardaTec.IGenericIDEWithGUI ide, IEnumColorManager2 tokenColors) : base(node)
			{
				_Control = new GDBSessionToolControl(this);
				_Invoker = new PortableCrossThreadInvoker();


				LogModel = new GdbConsoleModel(SystematicNode, _Invoker, tokenColors);
				SearchState = new SearchStateObject();
				SearchState.PropertyChanged += SearchState_PropertyChanged;

				Progress = new Add_In.Tool_Windows.WPF.DockedProgressPresenterModel(_Invoker);
				_Ide = ide;
				_Ide.IDE.Debugger.DebugLifecycleEvent += _Ide_DebugLifecycleEvent;

				new Thread(UpdateThreadBody).Start();
			}

			/// <summary>
			/// Any ResponseReceived lifecycle event ends the progress indicator turned on in
			/// OnSessionStarting.
			/// </summary>
			private void _Ide_DebugLifecycleEvent(object sender, SessionEventArgs e)
			{
				if (e is SessionEventArgs.ResponseReceived)
				{
					Progress.Deactivate();
				}
			}

			/// <summary>
			/// The send button stays disabled while the command runs on a background task. The
			/// completer turns it back on whether the command succeeded or threw.
			/// </summary>
			public void BeginRunningCommandFromBackgroundThread(string command)
			{
				SendButtonEnabled = false;
				AppHost.ActionRunner.UiDispatcher.RunBackgroundTaskWithInvokedCompleter<int>((c) =>
				{
					DoExecuteCLICommand(command);
					return 0;
				}, (t, r, ex) =>
				{
					SendButtonEnabled = true;
				}, null);
			}

			/// <summary>
			/// Update check: the IDE version gets ".0" appended (17 becomes "17.0") and is sent
			/// with the product version. The reply is split at '|' into a URL and a display text.
			/// </summary>
			private void UpdateThreadBody()
			{
				int intVersion = AppHost.ActionRunner.IdeVersion;
				string hack = intVersion.ToString() + ".0";
				try
				{
					var helper = AppHost.CreateWebClient();
					string url = $"https://updates.example/checkupdate?ver={ProductInfo.FullVersion}&vsver={hack}";
					var response = KeyValueSplitter.SplitAtNearestSeparator(helper.DownloadString(url), '|', null, null);
					// Only absolute http or https URLs are accepted; anything else leaves
					// FoundUpdate unset.
					if (!Uri.TryCreate(response.Key, UriKind.Absolute, out var updateUri) || (updateUri.Scheme != Uri.UriSchemeHttps && updateUri.Scheme != Uri.UriSchemeHttp))
						return;
					var update = new ParsedUpdate() { Text = response.Value, URL = response.Key };
					// FoundUpdate raises PropertyChanged, so it is assigned on the UI thread.
					_Invoker.InvokeAsync(() => FoundUpdate = update, DispatchPriority.Normal);
				}
				catch
				{
				}
			}

			/// <summary>
			/// Only toggling Enabled searches here, with stateChanged set; edits to Text wait for
			/// an explicit search. Failures are ignored so a search error cannot break the property
			/// change.
			/// </summary>
			private void SearchState_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				try
				{
					if (e.PropertyName == nameof(SearchState.Enabled))
						SearchState.Search(LogModel.Document.Controller, true);
				}
				catch
				{
				}
			}

			public void OnFocusStateChanged(FocusState newState)
			{
			}

			/// <summary>
			/// Only Ctrl+F with no other modifier opens the search box. Returning true marks the
			/// key as handled.
			/// </summary>
			public bool PreviewKeyPress(KeyShortcut shortcut)
			{
				if (shortcut.Modifiers == PortableKeyModifiers.Control && shortcut.Code == PortableKeyCode.F)
				{
					SearchState.Enabled = true;
					return true;
				}

				return false;
			}

			/// <summary>
			/// Must run on the UI thread, since it changes control resources and toolbar items. A
			/// null wrapper detaches the session: completion is removed, the title returns to "GDB
			/// Session" and the dynamic toolbar buttons are removed.
			/// </summary>
			internal void SetSessionWrapperFromGUIThread(GdbCompletionHost wrapper) 
			{
				_SessionWrapper = wrapper;
				_Control.Resources["GDBSessionCommandCompleter"] = wrapper == null ? null : new CommandCompletionProvider(wrapper);
				var session = wrapper?.Session;
				// The title becomes "LLDB Session" only when the session reports LLDB;
				// TitleChanged lets the host redraw the tab.
				Name = session != null && session.VersionInfo.IsLldb ? "LLDB Session" : "GDB Session";
				TitleChanged?.Invoke(this, EventArgs.Empty);
				if (session != null)
				{
					EKVisibility = !LicenseManager.Instance.IsRegistered;
					_Control.SettingsFileText = LicenseExpiry.TrialStatusText;
				}
				else
				{
					try
					{
						foreach (var i in _Control._DynamicToolbarContents)
							_Control.mainToolBar.Items.Remove(i);
						_Control._DynamicToolbarContents.Clear();
					}
					catch { }
				}

				if (wrapper != null)
					CreateDynamicToolbarButtons(wrapper);

				_DriverSession = wrapper?.Session as DriverSession;
				// A driver controller exists only when the session is a DriverSession that
				// actually has a driver; otherwise the view gets null.
				if (_DriverSession is DriverSession ds && ds.HasDriver)
					DriverController = new DriverControllerObject(_Invoker, ds);
				else
					DriverController = null;
				// Rebuilt on every call, including null, so bindings never keep pointing at the
				// previous session.
				SessionSettings = new SessionSettingsWrapper(wrapper);
			}

			/// <summary>
			/// Replaces the toolbar items added by an earlier call with those the session's
			/// VirtualThreadPlugin thread mapper supplies; no such plugin leaves none.
			/// _DynamicToolbarContents records exactly what was added so the next call or a detach
			/// can remove it.
			/// </summary>
			private void CreateDynamicToolbarButtons(GdbCompletionHost wrapper)
			{
				try
				{
					var btns = wrapper?.Session?.ThreadMapper as VirtualThreadPlugin;

					foreach (var i in _Control._DynamicToolbarContents)
						_Control.mainToolBar.Items.Remove(i);
					_Control._DynamicToolbarContents.Clear();

					foreach (var i in (btns?.GetToolbarItems(wrapper)).EnsureNotNull())
					{
						try
						{
							// Theme styles go only on items without a style of their own. A
							// styling failure still lets the item be added.
							if (i is Button b && b.Style == null)
								b.Style = (Style)_Control.Resources["ThemedToolbarButton"];
							else if (i is ToggleButton c && c.Style == null)
								c.Style = (Style)_Control.Resources["ThemedToolBarToggleButton"];
						}
						catch { }

						_Control.mainToolBar.Items.Add(i);
						_Control._DynamicToolbarContents.Add(i);
					}
				}
				catch
				{
				}
			}

			internal void ConfigureSignals()
			{
				HandleConfigureSignals();
			}

			public event EventHandler Disposed;

			/// <summary>
			/// Unsubscribes from the debugger before base disposal so no lifecycle event reaches a
			/// disposed model; Disposed is raised last.
			/// </summary>
			public override void Dispose()
			{
				_Ide.IDE.Debugger.DebugLifecycleEvent -= _Ide_DebugLifecycleEvent;
				try
				{
					Progress.Deactivate();
				}
				catch { }
				base.Dispose();
				Disposed?.Invoke(this, EventArgs.Empty);
			}

			private void Session_LineTransferred(ResponseSession session, GdbEventTarget direction, GdbStreamKind type, string line, object tag, DateTime timestamp)
			{
				HandleGDBLineFromWorkerThread(type, direction, line, tag, timestamp);
			}

			/// <summary>
			/// Called before a session starts. Clears the previous log, turns progress on until the
			/// first response, and writes the license or trial line as a notice. It also routes
			/// both log and raw lines of every session object created later to the same handler.
			/// </summary>
			public void OnSessionStarting(SessionAdapter adapter)
			{
				LogModel.ClearLog();
				Progress.IsActive = true;

				string text = LicenseManager.Instance.LicenseLine ?? LicenseExpiry.TrialStatusText;

				if (text != null)
				{
					HandleGDBLineFromWorkerThread(GdbStreamKind.Notice, GdbEventTarget.Primary, text, null, DateTime.MinValue);
				}

				adapter.LaunchContext.GDB.OutputStreamListener = LogModel;
				adapter.SessionObjectChanged += (session) =>
				{
					session.LogWritten += Session_LineTransferred;
					session.RawLineReceived += Session_LineTransferred;
				};
			}

			/// <summary>
			/// Called from worker threads. The timestamp is DateTime.MinValue for locally generated
			/// notices.
			/// </summary>
			internal void HandleGDBLineFromWorkerThread(GdbStreamKind type, GdbEventTarget direction, string line, object tag, DateTime timestamp)
			{
				GdbConsoleModel.ParseRecord(type, direction, line, tag, _UserCommandCookie, LogModel, timestamp);
			}

			/// <summary>
			/// Entry point for a line the user typed, in this order: signal command, resuming
			/// command, compare-sections, then normal execution.
			/// </summary>
			internal void HandleLineSent(string line)
			{
				var wr = _SessionWrapper;
				if (wr != null)
				{
					var replacedWith = KeyValueSplitter.GetPrefix(line, ' ', null);
					// Accepts a first word of 3 to 6 letters that is a prefix of "signal". "sig
					// SIGUSR1" matches, so SIGUSR1 is queued and the next resume is recorded as
					// -exec-continue instead of sending the line.
					if (replacedWith != null && replacedWith.Length >= 3 && replacedWith.Length <= 6 && replacedWith == "signal".Substring(0, replacedWith.Length))
					{
						//This is a signal command.
						var newSignal = KeyValueSplitter.ExtractValue(line, ' ', null);
						wr.Session.QueueSignal(newSignal);
						AppHost.ActionRunner.ActiveSession?.SetLastResumeCommand("-exec-continue", false);
						return;
					}
				}

				// Resuming commands are handed to SetLastResumeCommand rather than run through
				// BeginRunningCommandFromBackgroundThread.
				if (VisualGDB.Backend.RegularExpressionCollection.Instance.GDB.ResumingCommand.IsMatch(line))
				{
					AppHost.ActionRunner.ActiveSession?.SetLastResumeCommand(line, false);
				}
				else
				{
					if (line == "compare-sections")
					{
						// PromptAndSave stores the answer in HookCompareSections. A yes runs
						// HandleVerifyMemory and the typed command is not sent.
						if (AppHost.PromptAndSave(ref AppHost.ActionRunner.Settings.Embedded.Other.HookCompareSections, "Use the advanced interactive memory comparison instead of the 'compare-sections' command?"))
						{
							HandleVerifyMemory();
							return;
						}
					}

					BeginRunningCommandFromBackgroundThread(line);
				}
			}

			/// <summary>
			/// Runs on a background thread. A null wrapper makes the command a no-op.
			/// </summary>
			private void DoExecuteCLICommand(string command)
			{
				var wrp = _SessionWrapper;
				if (wrp != null)
				{
					// The single control character U+0003 (Ctrl+C) becomes an interrupt rather
					// than a command.
					if (command == "\u0003")
					{
						wrp.Session.SendInterrupt(true);
					}
					else
					{
						// Commands the session handles locally are not sent to the debugger.
						if (!wrp.Session.ProcessLocalCommand(command))
						{
							List<ResponseSession.TargetCommand> bkpts = new List<ResponseSession.TargetCommand>();

							// Breakpoint changes raised while this command runs are gathered so
							// breakpoints the user creates by hand can be linked to project files.
							// The handler is always removed in finally, even on the early return
							// or an exception.
							EventHandler<ResponseSession.TargetCommand> handler = (s, e) => bkpts.Add(e);
							try
							{
								wrp.Session.BreakpointChanged += handler;
								var rslt = wrp.Session.ExecuteWithData(_UserCommandCookie, command);
								// Null means the debugger could not accept the command; two notice
								// lines are logged with the user cookie.
								if (rslt == null)
								{
									HandleGDBLineFromWorkerThread(GdbStreamKind.Notice, GdbEventTarget.Primary, "Cannot execute command. GDB is not ready.", _UserCommandCookie, DateTime.MinValue);
									HandleGDBLineFromWorkerThread(GdbStreamKind.Notice, GdbEventTarget.Primary, "Please halt the debugged program by selecting Debug->Break All.", _UserCommandCookie, DateTime.MinValue);
									return;
								}

								// A symbol-load message may mean a driver module was loaded, so
								// driver sessions are refreshed on the UI thread.
								if (rslt.ConsoleOutput?.FirstOrDefault(l => l.StartsWith("Loaded symbols for")) != null)
								{
									AppHost.Invoke(() => { AppHost.ActionRunner.ActiveSession.UpdateDriverSessionsFromGDBSession(wrp); });
								}

								if (bkpts.Count > 0)
								{
									AppHost.Invoke(() =>
									{
										try
										{
											MapManualBreakpointIfNeeded(wrp, bkpts);
										}
										catch (Exception ex)
										{
											Dialogs2.ShowException(ex);
										}
									});
								}
								wrp.History?.Add(command, rslt);
							}
							finally
							{
								wrp.Session.BreakpointChanged -= handler;
							}
						}
					}
				}
			}

			private void MapManualBreakpointIfNeeded(GdbCompletionHost wrp, List<ResponseSession.TargetCommand> bkpts)
			{
				foreach (var i in bkpts)
				{
					if (i.BreakpointType != "breakpoint")
						continue;

					if (i.ChangeKind == ResponseSession.BreakpointChangeKind.Created)
					{
						int idx = i.OriginalLocation.LastIndexOf(':');
						GdbSession2.BreakpointManager.BreakpointRequest resolved;
						if (idx != -1 && int.TryParse(i.OriginalLocation.Substring(idx + 1), out var resolvedLine))
						{
							string file = i.OriginalLocation.Substring(0, idx);
							resolved = new GdbSession2.BreakpointManager.BreakpointRequest(file, resolvedLine);
							// An entry whose file is not found is skipped, and later entries in
							// bkpts are still processed.
							if (_SessionWrapper.Context.FullClosureIndex.FindFilesByNameOrFullPath(file, null, _SessionWrapper.Context.LauncherDirectory, DebugSession3.LookupStrictness.Default) == null)
								continue;		//Not a source file - no need to attach
						}
						else
							resolved = new GdbSession2.BreakpointManager.BreakpointRequest(i.OriginalLocation);

						// The breakpoint is applied as a scope on the session options while the
						// lines are attached to the project.
						using (wrp.Session.Options.BeginScope(i))
							AppHost.ActionRunner.ActiveSession?.AttachBreakpointLinesToProject(resolved);
					}
				}
			}

			internal void HandleEditMappings()
			{
				_SessionWrapper?.OnEditMappingsRequested();
			}

			internal void HandleEKClick()
			{
				KeyInputWindow.RequestCode();
				EKVisibility = !LicenseManager.Instance.IsRegistered;
			}

			internal void HandleDiagnoseBreakpoints()
			{
				_SessionWrapper?.OnVerifyBreakpointsRequested(null);
			}

			/// <summary>
			/// Refuses when source querying is disabled in the project settings or the target is
			/// running, since the list comes from the debugger.
			/// </summary>
			internal void HandleViewFiles()
			{
				if (((ProjectContext4)_SessionWrapper.Context).Configuration.Debug.AdditionalGDBSettings.UseRelativePathsOnly)
				{
					Dialogs2.ShowWarning("You have disabled source file querying in VisualGDB Project Settings or via Android debugging options. VisualGDB will not be able to show the source file list.");
					return;
				}

				if (_SessionWrapper.Session.IsRunning)
				{
					Dialogs2.ShowWarning("Cannot query source file list while the target is running. Please stop the target via Debug->Break All.");
					return;
				}

				var cc = new SourceFileListDialog(_SessionWrapper);
				cc.Run();
			}

			/// <summary>
			/// Shows the signals and catchpoints dialog and applies the result to the live session.
			/// Catchpoints are offered when either catchpoint command set is available.
			/// </summary>
			internal void HandleConfigureSignals()
			{
				if (_SessionWrapper.Session.SignalController == null)
				{
					Dialogs2.ShowMessage("Signal functionality disabled by settings");
					return;
				}

				var curr = _SessionWrapper.Session.Options.LastCatchpointSummary;
				var cw = new SignalsAndCatchpointsWindow(_SessionWrapper.Session.SignalController.GetSignalList(), curr, _SessionWrapper.Context.CatchpointCommandsAvailable || _SessionWrapper.Context.TcfCatchpointsAvailable);
				if (AppHost.ShowDialog(cw) == true)
				{
					// Re-read after the modal dialog; if the session went away meanwhile, nothing
					// is applied or saved.
					var sw = _SessionWrapper;
					if (sw != null)
					{
						sw.Session.SignalController.RegisterSignalNames(cw.Controller.Signals, true);
						sw.Session.Options.SetCatchpoints(cw.Controller.Catchpoints);

						var combined = sw.Session.SignalController.GetAppliedList(true);
						// The applied signal list and catchpoint summary are stored in the project
						// preferences only when these are debug preferences, but the preferences
						// are saved either way.
						if (sw.Context.Preferences.GetValue(true) is VisualGDBUserPreferences.DebugPreferencesBase options)
						{
							options.ChangedSignals = combined;
							options.CatchpointConfiguration = sw.Session.Options.LastCatchpointSummary;
						}

						sw.Context.Preferences.Save();
						// While the target runs, the session is acquired and released at once; the
						// block has no body.
						if (sw.Session.IsRunning)
						{
							using (sw.Session.TryAcquireSession(false))
							{
							}
						}
					}
				}
			}

			internal void HandleResetDevice()
			{
				_SessionWrapper?.OnResetDevice();
			}

			/// <summary>
			/// Compares the ELF file's loaded sections with the device memory on a new thread.
			/// Every failure, including a missing ELF file, is reported on the UI thread.
			/// </summary>
			internal void HandleVerifyMemory()
			{
				new Thread(() =>
				{
					try
					{
						var elf = _SessionWrapper.Context.ElfFilePath;
						if (!File.Exists(elf))
							throw new Exception("Missing ELF file: " + elf);

						var ef = new ElfFile(elf, null);
						// Only allocated sections with contents take part, and their names become
						// the items of the progress report.
						var sections = ef.Sections.Where(s => s.Header.IsAllocated && s.Header.HasContents).ToArray();
						var report = AppHost.ActionRunner.RunItemized(new ItemizedAction<MemoryComparisonReport>(r =>
						{
							// The session is held for the whole read so other commands cannot
							// interleave with it.
							using (_SessionWrapper.Session.TryAcquireSession(false))
								return new MemoryComparisonReport(ef, sections, _SessionWrapper, r);
						}), "Reading target memory", default(ErrorHandler), sections.Select(s => s.Name).ToArray());
						AppHost.Invoke(() => DisplayMemoryComparisonReport(report));
					}
					catch (Exception ex)
					{
						AppHost.Invoke(() => Dialogs2.ReportException(ex, true));
					}
				}).Start();
			}

			/// <summary>
			/// Zero mismatches shows a confirmation. Otherwise the user is asked first, e.g. "Found
			/// 3 differences", before the comparison window opens.
			/// </summary>
			private void DisplayMemoryComparisonReport(MemoryComparisonReport report)
			{

				if (report.Mismatches.Length == 0)
				{
					Dialogs2.ShowMessage("Device memory contents matches the project output.");
					return;
				}

				if (Dialogs2.AskYesNo($"Found {report.Mismatches.Length} differences between the project output and the actual memory contents of the device. This could be normal if the firmware already started running. Do you want to review the differences?"))
				{
					AppHost.ShowDialog(new MemoryComparisonWindow(report, AppHost.ActionRunner.ActiveSession.FindAnyDebugSessionWrapper()));
				}

			}

			/// <summary>
			/// Saves the setting so the slow symbol load tip stays hidden later, and clears the
			/// current tip.
			/// </summary>
			internal void HandleHideTip()
			{
				AppHost.ActionRunner.Settings.Common.Debug.ShowSlowSymbolLoadTip = false;
				AppHost.ActionRunner.Settings.Save();
				DebugTip = null;
			}

			internal void HandleManageToolWindows()
			{
				ToolWindowManagerWindow.Run(AppHost.ActionRunner.ActiveSession?.ActiveHost, typeof(GDBSessionActivationReason));
			}

			/// <summary>
			/// The window is kept only when the layout says it is present; an unknown (null) state
			/// drops it.
			/// </summary>
			public bool ShouldKeepForPerspective(Perspective perspective, bool? presentInLayout)
			{
				return presentInLayout.GetValueOrDefault();
			}

			public bool IsPortableSubset => false;

			public SessionSettingsWrapper SessionSettings
			{
				get { return _SessionSettings; }
				private set
				{
					_SessionSettings = value;
					OnPropertyChanged(nameof(SessionSettings));
				}
			}

			public SearchStateObject SearchState
			{
				get => _SearchState;
				set
				{
					_SearchState = value;
					OnPropertyChanged(nameof(SearchState));
				}
			}


			/// <summary>
			/// Backed by global settings and saved on every change, like AutoCompleteCommands
			/// below.
			/// </summary>
			public bool ShowTimings
			{
				get => AppHost.ActionRunner.Settings.Common.GDBSession.ShowGDBTimingBar;
				set
				{
					AppHost.ActionRunner.Settings.Common.GDBSession.ShowGDBTimingBar = value;
					AppHost.ActionRunner.Settings.Save();
					OnPropertyChanged(nameof(ShowTimings));
				}
			}

			public bool AutoCompleteCommands
			{
				get => AppHost.ActionRunner.Settings.Common.GDBSession.EnableCommandCompletion;
				set
				{
					AppHost.ActionRunner.Settings.Common.GDBSession.EnableCommandCompletion = value;
					AppHost.ActionRunner.Settings.Save();
					OnPropertyChanged(nameof(AutoCompleteCommands));
				}
			}

			bool _EKVisibility;

			/// <summary>
			/// Set to true while the product is not registered; the EK button is bound to it.
			/// </summary>
			public bool EKVisibility
			{
				get => _EKVisibility;
				set
				{
					_EKVisibility = value;
					OnPropertyChanged(nameof(EKVisibility));
				}
			}

			/// <summary>
			/// Turned on in OnSessionStarting and off on the first response or on Dispose.
			/// </summary>
			public Add_In.Tool_Windows.WPF.DockedProgressPresenterModel Progress { get; }
			ParsedUpdate _FoundUpdate;

			public ParsedUpdate FoundUpdate
			{
				get => _FoundUpdate;
				set
				{
					_FoundUpdate = value;
					OnPropertyChanged(nameof(FoundUpdate));
				}
			}

			string _DebugTip;
			public string DebugTip
			{
				get => _DebugTip;
				set
				{
					_DebugTip = value;
					OnPropertyChanged(nameof(DebugTip));
				}
			}

			private DriverControllerObject _DriverController;

			public DriverControllerObject DriverController
			{
				get => _DriverController;
				set
				{
					_DriverController = value;
					OnPropertyChanged(nameof(DriverController));
				}
			}

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			public bool SendButtonEnabled
			{
				get => _SendButtonEnabled;
				set
				{
					_SendButtonEnabled = value;
					OnPropertyChanged(nameof(SendButtonEnabled));
				}
			}

			public object Icon => null;

			public object Control => _Control;

			public bool DisposeOnClose => false;
		}

		/// <summary>
		/// Update offer from UpdateThreadBody: URL is the absolute http(s) address and Text is the
		/// message shown with it.
		/// </summary>
		public class ParsedUpdate
		{
            public string URL { get; set; }
            public string Text { get; set; }
		}

	    /// <summary>
	    /// Builds the view for a given model. When the active host's backend helper is a
	    /// DebugTipNotifier, its status messages become the model's DebugTip.
	    /// </summary>
	    public GDBSessionToolControl(ModelImpl model)
	    {
		    Model = model;
		    InitializeComponent();
		    if ((AppHost.ActionRunner.ActiveSession?.ActiveHost as MemoryExplorerHost)?.BackendHelper is DebugTipNotifier notifier)
			    notifier.StatusMessageChanged += (t) => Model.DebugTip = t;
	    }

	    /// <summary>
	    /// Set to the trial status text whenever a session is attached.
	    /// </summary>
	    public string SettingsFileText { get; set; }

	    public ModelImpl Model { get; }

	    private void resetContent_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
				Model.LogModel.ClearLog();
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    /// <summary>
	    /// Toolbar items added for the current session, owned and rebuilt by ModelImpl so they can
	    /// be removed later.
	    /// </summary>
	    List<object> _DynamicToolbarContents = new List<object>();

	    /// <summary>
	    /// Every handler below forwards to the model and reports exceptions through the GUI service
	    /// so a failure does not escape the event.
	    /// </summary>
	    private void GDBConsole_LineSent(GDBSessionControl console, string line)
	    {
		    try
		    {
				Model.HandleLineSent(line);
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    private void editMappings_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
				Model.HandleEditMappings();
			}
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    private void ek_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
				Model.HandleEKClick();
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    private void update_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
				// A null FoundUpdate gives a null URL to OpenURLOrDirectory; errors here use a
				// dialog instead of the GUI service.
				PortableGUIService.OpenURLOrDirectory(Model.FoundUpdate?.URL);
		    }
		    catch (Exception ex)
		    {
			    Dialogs2.ShowException(ex);
		    }
	    }

	    private void diagnoseBreakpoints_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
				Model.HandleDiagnoseBreakpoints();
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    private void viewFiles_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
			    Model.HandleViewFiles();
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    internal void configureSignals_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
			    Model.HandleConfigureSignals();
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    private void resetDevice_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
				Model.HandleResetDevice();
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    /// <summary>
	    /// Called without stateChanged, so the search runs even when Text is empty.
	    /// </summary>
	    private void search_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
				Model.SearchState.Search(this.Model.LogModel.Document.Controller);
			}
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    private void searchBox_KeyDown(object sender, KeyEventArgs e)
	    {
		    try
		    {
			    // Only Return triggers a search; other keys pass through.
			    if (e.Key == Key.Return)
			    {
					Model.SearchState.Search(Model.LogModel.Document.Controller);
			    }
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    private void VerifyMemory_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
			    Model.HandleVerifyMemory();
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    private void TipDetails_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
			    HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.LinuxSymbolsLoad);
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    /// <summary>
	    /// Hides the tip for good via HandleHideTip, not just for this session.
	    /// </summary>
	    private void HideTip_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
				Model.HandleHideTip();
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }

	    private void ManageToolWindows_Click(object sender, RoutedEventArgs e)
	    {
		    try
		    {
			    Model.HandleManageToolWindows();
		    }
		    catch (Exception ex)
		    {
			    PortableGUIService.ReportException(this, ex);
		    }
	    }
    }
}
