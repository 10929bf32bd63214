/*
 * Hosts the call stack tool window, whose model follows the debugger's current stopped thread,
 * wraps its frames, filters them by text and computes a status line. Debugger and preference
 * events are subscribed only while the control is visible. Visibility, the pause switch and the
 * preferences together decide which request flags are set on the debugger. The grid reports which
 * rows it laid out back to the model, which hands them to the preferences tracker; the tracker's
 * callback sets or clears the size detail flags on each frame.
 */
using MeldeTia.Text;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Tools;
using GardaTec.Debugging.ToolWindows;
using ZalmeZa.EmbeddedDevelopment;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GardaTec.Debugging.ToolWindows
{
	public partial class StackToolWindow : UserControl
	{
		public ModelImpl Model
		{
			get;
		}

		public StackToolWindow(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		private void HyperGridBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Like every frame handler below, this runs through WrapExceptions, and the
			// null-conditional chain makes it do nothing when no frame is selected.
			PortableGUIService.WrapExceptions(this, () => Model.SelectedFrame?.Frame?.EnsureLocation(FrameActivationMode.Default));
		}


		private void GoToSource_Click(object sender, RoutedEventArgs e)
		{
			PortableGUIService.WrapExceptions(this, () => Model.SelectedFrame?.Frame?.EnsureLocation(FrameActivationMode.Source));
		}

		private void GoToDisassembly_Click(object sender, RoutedEventArgs e)
		{
			PortableGUIService.WrapExceptions(this, () => Model.SelectedFrame?.Frame?.EnsureLocation(FrameActivationMode.Disassembly));
		}

		private void ViewLocals_Click(object sender, RoutedEventArgs e)
		{
			PortableGUIService.WrapExceptions(this, () =>
			{
				// Activates the selected frame before opening Locals so the window shows that
				// frame's variables; the window still opens when nothing is selected.
				Model.SelectedFrame?.Frame?.EnsureLocation(FrameActivationMode.Default);
				Model.GUI.ShowToolWindow(DebuggerGuiCommand.Locals);
			});
		}

		private void ViewAutos_Click(object sender, RoutedEventArgs e)
		{
			PortableGUIService.WrapExceptions(this, () =>
			{
				Model.SelectedFrame?.Frame?.EnsureLocation(FrameActivationMode.Default);
				Model.GUI.ShowToolWindow(DebuggerGuiCommand.Autos);
			});
		}

		private void HyperGridBox_LayoutPassCompleted(object sender, HyperListBox.LayoutPassCompletedEventArgs e)
		{
			try
			{
				// Items that are not frame wrappers are dropped by OfType, and any exception from
				// passing the laid-out rows to the model is discarded here.
				Model.OnFramesPresented(e.PresentedItems.EnsureNotNull().OfType<PresentableStackFrameWrapper>().ToArray());
			}
			catch
			{
			}
		}

		private void ViewThreads_Click(object sender, RoutedEventArgs e)
		{
			PortableGUIService.WrapExceptions(this, () => Model.GUI.ShowToolWindow(DebuggerGuiCommand.Threads));
		}

		public class ModelImpl : PromptViewModelBase, IPortableToolWindow, ILineProvider, IDisposable
		{
			private readonly StackToolWindow _Control;
			private readonly IGenericIDEWithGUI _Host;
			public readonly DebuggerGuiService GUI;

			private readonly IWritableValueSource<ZalmeZa.Debugging.CallStackPreferences> _Preferences;

			private readonly ITargetLocatorService _Locator;

			private bool _IsVisible;

			private DebugThread _CurrentThread;

			public DebugThread CurrentThread
			{
				get => _CurrentThread;
				set
				{
					// The reference check keeps a repeated assignment of the same thread from
					// rebuilding or from subscribing InfoLoaded twice.
					if (ReferenceEquals(_CurrentThread, value))
						return;

					// The InfoLoaded subscription moves from the old thread to the new one, so
					// only the current thread can trigger a rebuild.
					if (_CurrentThread != null)
						_CurrentThread.InfoLoaded -= CurrentThread_InfoLoaded;

					_CurrentThread = value;

					if (_CurrentThread != null)
						_CurrentThread.InfoLoaded += CurrentThread_InfoLoaded;

					OnPropertyChanged(nameof(CurrentThread));
					RebuildWrappers();
				}
			}

			private void CurrentThread_InfoLoaded(object sender, ThreadInfoEventArgs e)
			{
				// Only changes that include stack locations and variables rebuild the wrappers;
				// other thread info updates are ignored.
				if ((e.Fields & ThreadInfoChangeFlags.StackLocationsAndVariables) != 0)
					RebuildWrappers();
			}

			private PresentableStackFrameWrapper[] _AllWrappers;

			private PresentableStackFrameWrapper[] _FilteredFrames;

			public PresentableStackFrameWrapper[] FilteredFrames
			{
				get => _FilteredFrames;
				set
				{
					_FilteredFrames = value;
					OnPropertyChanged(nameof(FilteredFrames));
				}
			}

			private PresentableStackFrameWrapper _SelectedFrame;

			public PresentableStackFrameWrapper SelectedFrame
			{
				get => _SelectedFrame;
				set
				{
					if (ReferenceEquals(_SelectedFrame, value))
						return;
					_SelectedFrame = value;
					OnPropertyChanged(nameof(SelectedFrame));
				}
			}

			public bool IsPaused
			{
				get => _Preferences.Current.SuspendUpdates;
				set
				{
					// The preference is written through Fetch() and followed by Reset(). Debugger
					// requests are then re-evaluated, because pausing withdraws the Hidden and
					// Locked flags.
					if (value == _Preferences.Current.SuspendUpdates)
						return;
					_Preferences.Fetch().SuspendUpdates = value;
					_Preferences.Reset();
					OnPropertyChanged(nameof(IsPaused));
					UpdateDebuggerRequests();
				}
			}

			public bool HighlightCallStacks
			{
				get => _Preferences.Current.HighlightInactiveFrames;
				set
				{
					if (value == _Preferences.Current.HighlightInactiveFrames)
						return;
					_Preferences.Fetch().HighlightInactiveFrames = value;
					_Preferences.Reset();
					OnPropertyChanged(nameof(HighlightCallStacks));
					UpdateDebuggerRequests();
				}
			}

			public PreferencesModel Preferences { get; }

			public ModelImpl(IGenericIDEWithGUI host, DocumentHost parentNode, DebuggerGuiService gui, ITargetLocatorService locator) : base(LoggerExtensions.ResolveVariable(parentNode, "StackToolWindow"))
			{
				_Host = host;
				GUI = gui;
				_Locator = locator;
				_Control = new StackToolWindow(this);
				_Preferences = ((IChunkFactory)_Host.IDE.Services).CreateChunk<ZalmeZa.Debugging.CallStackPreferences>();


				Preferences = new PreferencesModel(_Preferences, this, _Host);
				// While the control is shown, the model listens to debugger lifecycle, context and
				// preference events and reloads frames at once. When the control is hidden it
				// unsubscribes and drops any pending status timer. In both cases it recomputes the
				// debugger request flags, which depend on visibility.
				PortableSimpleControl.MonitorVisibility(_Control, (bool isVisible) =>
				{
					_IsVisible = isVisible;
					Preferences.Tracker.Selected = isVisible;

					if (isVisible)
					{
						_Host.IDE.Debugger.DebugLifecycleEvent += Debugger_DebugLifecycleEvent;
						_Host.IDE.Debugger.DebugContextEvent += Debugger_DebugContextEvent;
						_Preferences.Changed += _Preferences_ValueChanged;
						UpdateFrames();
						// Calling the handler directly raises the preference-backed property
						// notifications once, as if the preferences had just changed.
						_Preferences_ValueChanged(_Preferences, null);
					}
					else
					{
						_Preferences.Changed -= _Preferences_ValueChanged;
						_Host.IDE.Debugger.DebugLifecycleEvent -= Debugger_DebugLifecycleEvent;
						_Host.IDE.Debugger.DebugContextEvent -= Debugger_DebugContextEvent;
						_UpdateTimer?.Stop();
						_UpdateTimer = null;
					}

					UpdateDebuggerRequests();
				});
			}

			private void _Preferences_ValueChanged(IValueSource<ZalmeZa.Debugging.CallStackPreferences> sender, ValueChangedEventArgs<ZalmeZa.Debugging.CallStackPreferences> args)
			{
				OnPropertyChanged(nameof(HighlightCallStacks));
				OnPropertyChanged(nameof(IsPaused));
				UpdateDebuggerRequests();
			}

			private void Debugger_DebugLifecycleEvent(object sender, SessionEventArgs e)
			{
				// A ResponseReceived event clears the thread and all wrappers, so FilteredFrames
				// becomes null until the next stop.
				if (e is SessionEventArgs.ResponseReceived)
				{
					CurrentThread = null;
					_AllWrappers = null;
					ApplyFilter();
				}
			}

			private void Debugger_DebugContextEvent(object sender, FlagEventArgs e)
			{
				// A context flag that switches to true reloads the frames from the last stop; an
				// Empty2 event clears the text filter.
				if (e is FlagEventArgs.FlagChanged switchEvent && switchEvent.Flag)
					UpdateFrames();

				if (e is FlagEventArgs.Empty2)
					FrameFilter = null;
			}

			private void UpdateFrames()
			{
				CurrentThread = _Host.IDE.Debugger.LastStopModel?.CurrentThread;
			}

			private void RebuildWrappers()
			{
				// A thread with no loaded frame list marks the view stale but keeps the previous
				// wrappers on screen. Either way the filter is reapplied and Status is re-read.
				var loaded = _CurrentThread?.StackFrameLocationsAndFunctionArguments?.Select(f => new PresentableStackFrameWrapper(f, _Locator)).ToArray();
				if (loaded != null)
				{
					IsStale = false;
					_AllWrappers = loaded;
				}
				else
					IsStale = true;

				ApplyFilter();
				OnPropertyChanged(nameof(Status));
			}

			private enum StackStatusKind
			{
				Normal,
				Stale,
				Progress
			}

			private bool _IsStale;

			public bool IsStale
			{
				get => _IsStale;
				private set
				{
					if (value == _IsStale)
						return;
					_IsStale = value;
					OnPropertyChanged(nameof(IsStale));
				}
			}

			public StatusReport Status
			{
				get
				{
					var isStale = IsStale;
					var tentativeStatus = ComputeStatus(isStale);
					// An unchanged message returns the already reported status without touching
					// the transition timing.
					if (StatusReport.AreSameMessage(_ReportedStatus, tentativeStatus))
						return _ReportedStatus;

					var kind = StackStatusKind.Normal;
					if (isStale)
						kind = StackStatusKind.Stale;
					else if (tentativeStatus?.MessageType == MeldeTia.StatusReportType.Progress)
						kind = StackStatusKind.Progress;

					// Entering a non-normal status from Normal starts a 0.5-second delay. For
					// example, if the view goes stale at t=0 and frames load at t=0.3, the next
					// read has kind Normal, so the condition below fails and Normal is reported at
					// once. The stale message is never shown. Moves between non-normal kinds and
					// back to Normal are reported immediately.
					if (kind != StackStatusKind.Normal && _LastReportedKind == StackStatusKind.Normal)
					{
						_LastStatusChangeTime = DateTime.Now;
						_LastReportedKind = kind;
					}

					const double TransitionTiming = 0.5;
					if ((DateTime.Now - _LastStatusChangeTime).TotalSeconds < TransitionTiming && _LastReportedKind == kind)
					{
						//Transition pending -> set up a timer to update debug status once the transition timing has elapsed.
						_UpdateTimer ??= new PortableTimer(TransitionTiming * 1000, (s, e) => OnPropertyChanged(nameof(Status)));
						return _ReportedStatus;
					}

					_LastReportedKind = kind;
					_UpdateTimer?.Stop();
					_UpdateTimer = null;

					_ReportedStatus = tentativeStatus;
					_LastStatusChangeTime = DateTime.Now;
					return _ReportedStatus;
				}
			}

			private StatusReport ComputeStatus(bool isStale)
			{
				// Stale wins over everything else. After it, a status supplied by the thread is
				// used, then "No thread selected" when there is no thread, and otherwise a
				// progress message.
				if (isStale)
					return new StatusReport(MeldeTia.StatusReportType.Info, "The target is running. Use the 'Request Debug Break' command to stop it and view the frames.");

				var st = _CurrentThread?.Status;
				if (st != null)
					return st;
				else if (_CurrentThread == null)
					return new StatusReport(MeldeTia.StatusReportType.Info, "No thread selected");
				else
					return new StatusReport(MeldeTia.StatusReportType.Progress, "Loading stack frames...");
			}

			private void ApplyFilter()
			{
				// Every wrapper is filtered, including the ones excluded, so each one's
				// highlighting matches the current filter text. A null wrapper list yields null.
				FilteredFrames = _AllWrappers?.Where(w => w.ApplyFilter(_FrameFilter)).ToArray();
			}

			internal void UpdateDebuggerRequests()
			{
				// The flags are read, changed and written back, so bits this window does not
				// manage are kept as they are.
				var req = _Host.IDE.Debugger.DebuggerRequests;
				// Hidden is requested only while visible and not paused. Selected follows
				// UnwindPastMain regardless of visibility. Locked additionally requires
				// ShowFunctionArguments.
				if (_IsVisible && !IsPaused)
					req |= WatchFlags.Hidden;
				else
					req &= ~WatchFlags.Hidden;

				if (Preferences.UnwindPastMain)
					req |= WatchFlags.Selected;
				else
					req &= ~WatchFlags.Selected;

				if (_IsVisible && !IsPaused && Preferences.ShowFunctionArguments)
					req |= WatchFlags.Locked;
				else
					req &= ~WatchFlags.Locked;

				_Host.IDE.Debugger.DebuggerRequests = req;
			}

			private string _FrameFilter;

			public string FrameFilter
			{
				get => _FrameFilter;
				set
				{
					// String equality compares contents, so setting the same filter text again
					// does not refilter.
					if (_FrameFilter == value)
						return;
					_FrameFilter = value;
					OnPropertyChanged(nameof(FrameFilter));
					ApplyFilter();
				}
			}

			public string Name => "Stack Frames";
			public object Icon => PortableDebugToolWindowType.CallStack;
			public object Control => _Control;
			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation, RequestClose;

			public void OnFocusStateChanged(FocusState newState) { }

			StatusReport _ReportedStatus;
			DateTime _LastStatusChangeTime;
			private PortableTimer _UpdateTimer;
			private StackStatusKind _LastReportedKind;

			internal void OnFramesPresented(PresentableStackFrameWrapper[] frames)
			{
				Preferences.Tracker.SetItems(frames);
			}

			/// <summary>
			/// Exposes the call stack preferences for columns and frame details. It also keeps two
			/// numeric thresholds in sync with the workspace settings, in both directions.
			/// </summary>
			public class PreferencesModel : ObservableBase, IDisposable
			{
				public FrameDetailFlags DetailFlags
				{
					get; private set;
				}

				public readonly SelectionTracker<PresentableStackFrameWrapper> Tracker;

				public GatedIntValue BatchSize { get; }
				public GatedIntValue TotalLimit { get; }

				private readonly IWritableValueSource<ZalmeZa.Debugging.CallStackPreferences> _Preferences;
				private readonly IEntityContainer<SettingsRoot> _WorkspacePreferences;
				private readonly ModelImpl _Model;

				public PreferencesModel(IWritableValueSource<ZalmeZa.Debugging.CallStackPreferences> preferences, ModelImpl model, IGenericIDEWithGUI host)
				{
					_Model = model;
					Tracker = new SelectionTracker<PresentableStackFrameWrapper>(ApplyItemVisibility);

					_Preferences = preferences;
					// When the solution does not provide workspace preferences, or provides none,
					// a new TaskSource is used instead, so Item access below does not depend on
					// the solution type.
					_WorkspacePreferences = (host.IDE.Solution as IWorkspaceWithPreferences)?.LoadPreferences<SettingsRoot>() ?? new TaskSource<SettingsRoot>();
					_WorkspacePreferences.ItemChanged += WorkspacePreferences_ChunkEvent;

					// Each gated value writes its effective value back into the workspace
					// thresholds whenever its callback runs.
					BatchSize = new GatedIntValue(delegate (GatedIntValue g)
					{
						_WorkspacePreferences.Item.Thresholds.StackFrameBatchSize = g.EffectiveValue;
					}, 0, 50);

					TotalLimit = new GatedIntValue(delegate (GatedIntValue g)
					{
						_WorkspacePreferences.Item.Thresholds.MaxStackFrames = g.EffectiveValue;
					}, 0, 200);

					SyncFromPreferences();
					UpdateDetailFlags();
				}

				private void WorkspacePreferences_ChunkEvent(IEntityContainer<SettingsRoot> sender, ValueEventArgs<SettingsRoot> e)
				{
					// An EmptyEventArgs event pulls the thresholds into the gated values. A
					// ValueChangedArgs event pushes the current values into the new settings
					// object, so they survive its replacement.
					if (e is ValueEventArgs<SettingsRoot>.EmptyEventArgs)
					{
						SyncFromPreferences();
						OnPropertyChanged(nameof(BatchSize));
						OnPropertyChanged(nameof(TotalLimit));
					}
					else if (e is ValueEventArgs<SettingsRoot>.ValueChangedArgs ev)
					{
						ev.Value.Thresholds.StackFrameBatchSize = BatchSize.EffectiveValue;
						ev.Value.Thresholds.MaxStackFrames = TotalLimit.EffectiveValue;
					}
				}

				private void SyncFromPreferences()
				{
					var input = _WorkspacePreferences.Item.Thresholds;
					BatchSize.SetEffectiveValue(input.StackFrameBatchSize, true);
					TotalLimit.SetEffectiveValue(input.MaxStackFrames, true);
				}

				private void ApplyItemVisibility(PresentableStackFrameWrapper wrapper, bool isPresented)
				{
					// Only the Size and AccumulatedSize bits are managed here. For example, with
					// DetailFlags holding both bits, a presented frame gains both, while a frame
					// no longer presented loses both. All other display bits are kept unchanged.
					var mask = FrameDetailFlags.Size | FrameDetailFlags.AccumulatedSize;
					var oldFlags = wrapper.Frame.DisplayFlags & ~mask;
					wrapper.Frame.DisplayFlags = (isPresented ? (DetailFlags & mask) : 0) | oldFlags;
				}

				private void UpdateDetailFlags()
				{
					// Either the size or the memory range column needs the per-frame size detail.
					// After the flags change, Tracker.Refresh is called.
					if (ShowSizeColumn || ShowRangeColumn)
						DetailFlags |= FrameDetailFlags.Size;
					else
						DetailFlags &= ~FrameDetailFlags.Size;

					if (ShowAccumulatedSizeColumn)
						DetailFlags |= FrameDetailFlags.AccumulatedSize;
					else
						DetailFlags &= ~FrameDetailFlags.AccumulatedSize;
					Tracker.Refresh();
				}

				public bool ShowSizeColumn
				{
					get => _Preferences.Current.Columns.Size;
					set
					{
						if (ShowSizeColumn == value)
							return;
						_Preferences.Fetch().Columns.Size = value;
						OnPropertyChanged(nameof(ShowSizeColumn));
						UpdateDetailFlags();
					}
				}

				public bool ShowTargetColumn
				{
					get => _Preferences.Current.Columns.Target;
					set
					{
						if (ShowTargetColumn == value)
							return;
						_Preferences.Fetch().Columns.Target = value;
						OnPropertyChanged(nameof(ShowTargetColumn));
						UpdateDetailFlags();
					}
				}

				public bool ShowRangeColumn
				{
					get => _Preferences.Current.Columns.MemoryRange;
					set
					{
						if (ShowRangeColumn == value)
							return;
						_Preferences.Fetch().Columns.MemoryRange = value;
						OnPropertyChanged(nameof(ShowRangeColumn));
						UpdateDetailFlags();
					}
				}

				public bool ShowAccumulatedSizeColumn
				{
					get => _Preferences.Current.Columns.AccumulatedSize;
					set
					{
						if (ShowAccumulatedSizeColumn == value)
							return;
						_Preferences.Fetch().Columns.AccumulatedSize = value;
						OnPropertyChanged(nameof(ShowAccumulatedSizeColumn));
						UpdateDetailFlags();
					}
				}

				public bool ShowFunctionArguments
				{
					get => _Preferences.Current.ShowFunctionArguments;
					set
					{
						if (ShowFunctionArguments == value)
							return;
						_Preferences.Fetch().ShowFunctionArguments = value;
						OnPropertyChanged(nameof(ShowFunctionArguments));
						_Model.UpdateDebuggerRequests();
					}
				}

				public bool TrimTemplateSpecializations
				{
					get => _Preferences.Current.TrimTemplateSpecializations;
					set
					{
						if (TrimTemplateSpecializations == value)
							return;
						_Preferences.Fetch().TrimTemplateSpecializations = value;
						OnPropertyChanged(nameof(TrimTemplateSpecializations));
						// Calling back into the model reapplies the filter, which rebuilds every
						// wrapper's text blocks.
						_Model.ApplyFilter();
					}
				}

				private bool _UnwindPastMain;
				/// <summary>
				/// Unlike the other switches, this value is kept only in memory and is not written
				/// to the preferences.
				/// </summary>
				public bool UnwindPastMain
				{
					get => _UnwindPastMain;
					set
					{
						if (_UnwindPastMain == value)
							return;
						_UnwindPastMain = value;
						OnPropertyChanged(nameof(UnwindPastMain));
						_Model.UpdateDebuggerRequests();
					}
				}

				public void Dispose()
				{
					_WorkspacePreferences.ItemChanged -= WorkspacePreferences_ChunkEvent;
				}
			}

			public override void Dispose()
			{
				// Releases the workspace preferences subscription and stops any pending status
				// timer.
				Preferences?.Dispose();
				_UpdateTimer?.Stop();
			}
		}
	}
}
