/*
 * Manages which trace session drives the tracing tool windows and implements the Android,
 * GDB-launch and integration-test menu commands. ToolCommandSet keeps one session per ViewSlot in
 * viewSlots. Every slot change re-picks the active view as the highest-indexed non-null slot, then
 * re-initializes or disables the tracepoint list and trace data windows and passes the session to
 * Context. Replay sessions come in through StartTraceViewingSession and leave when their handle is
 * disposed. Explorer sessions leave when they stop, and only Project3 sessions are disposed by the
 * host itself. TraceDocumentManager opens trace data views as editor documents whose moniker is
 * the trace path plus a view ID, and on each session change it rebinds or closes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa.Debugging.Tracing;
using AlviVia;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend.Embedded.IntegrationTests;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.VSPackage;
using OleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

internal partial class AddIn : StartupProjectController, IDisposable
{
	internal partial class ToolCommandSet : VisualGDB.Backend.Subsystems.ITracingGUIHost, IDisposable
	{
		/// <summary>
		/// Makes a session the replay view and returns a handle that owns it. If the session is not
		/// an ITraceViewingSession, the cast yields null and the Replay slot is cleared instead.
		/// </summary>
		public IReplaySessionHandle StartTraceViewingSession(ITraceSessionBase session)
		{
			// Detaching first stops the old handle's Dispose from clearing the Replay slot, which
			// is about to hold the new session; the dispose then still ends the old session and
			// raises its Stopped event.
			replaySession?.Detach();
			ActionDisposable.DisposeAndClear(ref replaySession);
			session.SetHost(this);
			SetViewSlot(ViewSlot.Replay, session as ITraceViewingSession);
			return replaySession = new ReplaySessionHandle(this, session);
		}

		/// <summary>
		/// Pauses or resumes per-session UI work when a session loses or gains the active view.
		/// Viewing sessions toggle annotation suspension. Project tracepoint sessions reload their
		/// storage only when activated and toggle side-bar suspension. A null session matches
		/// neither cast and is ignored, so callers can pass an empty activeView.
		/// </summary>
		private static void ApplySessionState(ITraceSessionBase session, bool active)
		{
			var viewingSession = session as ITraceViewingSession;
			if (viewingSession != null && viewingSession.AnnotationManager != null)
				viewingSession.AnnotationManager.SuspendAnnotations = !active;

			var creatingSession = session as ProjectTracepointSession;
			if (creatingSession != null)
			{
				if (creatingSession.Storage != null && active)
					creatingSession.Storage.Reload();
				if (creatingSession.SideBars != null)
					creatingSession.SideBars.SuspendSideBars = !active;
			}
		}

		/// <summary>
		/// Switches the tool windows to a new active session and does nothing if it already is the
		/// active one. The old session is deactivated before the new one is activated. A session
		/// that is not an ITraceViewingSession, including null, detaches both window controllers
		/// and disables both windows.
		/// </summary>
		private void UpdateActiveView(ITraceSessionBase session)
		{
			if (session == activeView)
				return;

			ApplySessionState(activeView, false);
			ApplySessionState(session, true);

			var viewingSession = session as ITraceViewingSession;
			if (viewingSession != null)
			{
				if (viewingSession is TraceViewingSession)
					Owner.tracepointListWindow.ActivateWithReason(SoftwareTracingActivationReason.SessionStarted, (TracePointsToolControl ctl) => ctl.Initialize(viewingSession));
				else
					Owner.tracepointListWindow.ActivateWithReason(SoftwareTracingActivationReason.SessionStarted, (TracePointsToolControl ctl) => ctl.Initialize(viewingSession));

				Owner.traceDataWindow.ActivateWithReason(SoftwareTracingActivationReason.TraceDataWindow, (TraceDataToolControl ctl) => ctl.Initialize(viewingSession));
			}
			else
			{
				Owner.tracepointListWindow.GetControl()?.Controller.SetSession(null);
				Owner.tracepointListWindow.Disable();
				Owner.traceDataWindow.GetControl()?.Controller.SetSession(null);
				Owner.traceDataWindow.DisableWindow();
			}

			// activeView is written last, so the early-return check above compares against the
			// view that was fully applied.
			Context?.SetSession(viewingSession);
			activeView = session;
		}

		/// <summary>
		/// Stores a session in a slot and recomputes the active view from every slot. Exceptions
		/// are logged and not rethrown, so callers such as Dispose and the posted ClearActiveView
		/// never see them.
		/// </summary>
		private void SetViewSlot(ViewSlot slot, ITraceSessionBase session)
		{
			try
			{
				int index = (int)slot;
				// Putting the same session back returns early, so an owned session is never
				// disposed while it is still in its slot.
				ITraceSessionBase previous = viewSlots[index];
				if (previous == session)
					return;

				viewSlots[index] = session;
				// Only the owned slot disposes what it held; sessions in other slots belong to
				// their handle or to the caller.
				if (IsOwnedSlot(slot))
					ActionDisposable.DisposeAndClear(ref previous);

				ITraceSessionBase newActive = null;
				// Scans from the last enum member down and stops at the first non-null slot.
				// Example: with Project3 and Replay set and Explorer empty, Replay wins; clearing
				// Replay hands the view back to Project3.
				for (index = viewSlots.Length - 1; index >= 0 && newActive == null; index--)
					newActive = viewSlots[index];

				UpdateActiveView(newActive);

				// A session placed in a lower-priority slot is stored but not shown, so its
				// annotations are suspended until it becomes active.
				if (newActive != session)
				{
					var annotations = (session as ITraceViewingSession)?.AnnotationManager;
					if (annotations != null)
						annotations.SuspendAnnotations = true;
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to update active tracing session object");
			}
		}

		/// <summary>
		/// Project3 sessions are created by AttachProjectSession, so the host is the one that
		/// disposes them.
		/// </summary>
		private static bool IsOwnedSlot(ViewSlot slot)
		{
			return slot == ViewSlot.Project3;
		}

		/// <summary>
		/// Disposes the owned slot's session and then the replay handle. Unless that handle was
		/// detached, disposing it also clears the Replay slot through SetViewSlot.
		/// </summary>
		public void Dispose()
		{
			for (int i = 0; i < viewSlots.Length; i++)
			{
				if (IsOwnedSlot((ViewSlot)i))
					ActionDisposable.DisposeAndClear(ref viewSlots[i]);
			}
			ActionDisposable.DisposeAndClear(ref replaySession);
		}

		/// <summary>
		/// Shows a session in the Explorer slot only if the Custom edition is available and the
		/// session is non-null; otherwise the slot is cleared. OnActivated is registered as the
		/// session's stopped handler, so a stopped session drops out of the slot on its own.
		/// </summary>
		public void ActivateTraceView(ITraceSessionBase session)
		{
			if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && session != null)
			{
				// The host is re-set only when it differs, so a session already hosted here is not
				// rebound.
				if (session.GetHost() != this)
					session.SetHost(this);

				SetViewSlot(ViewSlot.Explorer, session);
				session.AddStoppedHandler(OnActivated);
				return;
			}
			SetViewSlot(ViewSlot.Explorer, null);
		}

		/// <summary>
		/// Opens the advanced memory tool window with instance ID 0 and shows the block in it.
		/// </summary>
		public void DisplayMemoryBlock(IViewableMemoryBlock block)
		{
			Owner.Package.ShowAdvancedToolWindow<AdvancedMemoryToolControl, AdvancedMemoryToolWindow>(0).DisplayMemoryBlock(block);
		}

		/// <summary>
		/// Opening is delegated entirely to Context, which must be set before this is called.
		/// </summary>
		public VisualGDB.Backend.Subsystems.ITraceDataViewPresenter DisplayDataView(ITraceDataViewBase request)
		{
			return Context.OpenTraceWindow(request);
		}

		/// <summary>
		/// Builds a fresh ProjectTracepointSession on each call. A null settings clears the slot.
		/// Because Project3 is owned, SetViewSlot disposes whatever project session was there
		/// before.
		/// </summary>
		internal void AttachProjectSession(VisualGDBProjectSettings2 settings, IProjectInfo project)
		{
			if (settings != null)
			{
				var session = new ProjectTracepointSession(settings, project);
				session.SetHost(this);
				SetViewSlot(ViewSlot.Project3, session);
				return;
			}
			SetViewSlot(ViewSlot.Project3, null);
		}

		/// <summary>
		/// Forgets the debug session's trace view (DebugIntegration.ResetDebugSession); the windows
		/// fall back to a replayed trace or the startup project's tracepoints.
		/// </summary>
		public void Reset()
		{
			SetViewSlot(ViewSlot.Explorer, null);
		}

		/// <summary>
		/// Flushes the tracepoint storage of the current project session; does nothing if the slot
		/// is empty or holds another session type.
		/// </summary>
		internal void FlushTracepointStorage()
		{
			var session = viewSlots[(int)ViewSlot.Project3] as ProjectTracepointSession;
			if (session != null)
				session.Storage.Flush();
		}

		/// <summary>
		/// Clearing the slot reinitializes tool windows, so the work is posted to the GUI
		/// synchronization context instead of running inside the stopped handler.
		/// </summary>
		private void OnActivated(object sender, EventArgs e)
		{
			Owner.guiSyncContext.Post(ClearActiveView, null);
		}

		private void ClearActiveView(object state)
		{
			SetViewSlot(ViewSlot.Explorer, null);
		}

		/// <summary>
		/// Handle given to whoever started a replay. Disposing it ends the replay and frees the
		/// Replay slot unless a newer replay has detached it.
		/// </summary>
		private class ReplaySessionHandle : IReplaySessionHandle, IDisposable
		{
			private ToolCommandSet host;
			private ITraceSessionBase viewSession;
			private bool detached;
			private bool isActive;

			public ReplaySessionHandle(ToolCommandSet host, ITraceSessionBase viewSession)
			{
				this.host = host;
				this.viewSession = viewSession;
				IsActive = true;
			}

			public bool IsActive
			{
				get { return isActive; }
				private set { isActive = value; }
			}

			public event EventHandler Stopped;

			/// <summary>
			/// Order matters: IsActive goes false before Stopped is raised so listeners see the
			/// ended state, and the session is disposed before the slot is cleared.
			/// </summary>
			public void Dispose()
			{
				IsActive = false;
				Stopped?.Invoke(this, EventArgs.Empty);
				ActionDisposable.DisposeAndClear(ref viewSession);
				// A detached handle leaves the slot alone because a newer replay session now
				// occupies it.
				if (!detached)
					host.SetViewSlot(ViewSlot.Replay, null);
			}

			public void Detach()
			{
				detached = true;
			}
		}

		/// <summary>
		/// Maps trace data view documents to the current viewing session and keeps every open
		/// view's controller bound to it.
		/// </summary>
		public class TraceDocumentManager
		{
			private ToolCommandSet host;
			private ITraceViewingSession session;

			/// <summary>
			/// Builds the document moniker by joining with a backslash. Example: "a.trace" and "v1"
			/// give "a.trace\v1". AttachController splits this back at the last backslash.
			/// </summary>
			public static string JoinTracePath(string traceFilePath, string viewId)
			{
				return traceFilePath + "\\" + viewId;
			}

			/// <summary>
			/// Holds every live binding. The DataViewBinding constructor adds to it and Dispose
			/// removes from it.
			/// </summary>
			private HashSet<DataViewBinding> openViews = new HashSet<DataViewBinding>();

			public TraceDocumentManager(ToolCommandSet host)
			{
				this.host = host;
			}

			/// <summary>
			/// Opens or activates the editor document for a data view through
			/// IVsUIShellOpenDocument, forcing the TraceDataViewFactory editor by its type GUID. It
			/// then shows the frame, sets its caption and reads its doc view. The result is null if
			/// that view is not a DocumentDataPane. ThrowOnFailure turns a failing HRESULT from the
			/// open call into an exception.
			/// </summary>
			public VisualGDB.Backend.Subsystems.ITraceDataViewPresenter OpenTraceWindow(ITraceDataViewBase request)
			{
				var serviceProvider = new ServiceProvider((OleServiceProvider)host.Owner.Dte2);
				// The moniker is built from this path, so a request without a trace file cannot be
				// opened.
				if (request.RelatedTraceFile == null)
					throw new Exception("Unknown trace file path");

				Guid editorType = typeof(TraceDataViewFactory).GUID;
				Guid logicalView = Guid.Empty;
				IVsWindowFrame frame;
				object docView;
				OleServiceProvider frameServiceProvider;
				IVsUIHierarchy hierarchy;
				uint itemId;

				ErrorHandler.ThrowOnFailure((serviceProvider.GetService(typeof(IVsUIShellOpenDocument)) as IVsUIShellOpenDocument).OpenDocumentViaProjectWithSpecific(
					JoinTracePath(request.RelatedTraceFile, request.PersistentViewID),
					(uint)(__VSSPECIFICEDITORFLAGS.VSSPECIFICEDITOR_DoOpen | __VSSPECIFICEDITORFLAGS.VSSPECIFICEDITOR_UseEditor),
					ref editorType,
					null,
					ref logicalView,
					out frameServiceProvider,
					out hierarchy,
					out itemId,
					out frame));

				frame.Show();
				frame.SetProperty((int)__VSFPROPID.VSFPROPID_Caption, request.WindowTitle);
				frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out docView);
				return (docView as DocumentDataPane)?.GetEditorInterface<VisualGDB.Backend.Subsystems.ITraceDataViewPresenter>();
			}

			/// <summary>
			/// Binds a newly opened view's controller using its moniker. Example: "a.trace\v1"
			/// splits into trace path "a.trace" and view ID "v1". If the current session replays
			/// that file (case-insensitive) and has that view, the data is attached directly.
			/// Otherwise the controller gets an inactive message. A binding is registered either
			/// way, so a later SetSession can fill it in.
			/// </summary>
			internal IDisposable AttachController(string path, TraceDataViewToolControl.ControllerImpl controller)
			{
				KeyValuePair<string, string> parts = KeyValueSplitter.SplitAtLastSeparator(path, '\\', null, null);
				if (parts.Key != null)
				{
					// With no session, the conditional access yields null, which never compares
					// equal to a non-null key.
					if (StringComparer.InvariantCultureIgnoreCase.Compare(((ISimplifiedTraceViewingSession)session)?.TraceFilePath, parts.Key) == 0)
					{
						ITraceIndexCollection view = session?.ViewManager.LocateViewByUniqueID(parts.Value);
						if (view != null)
						{
							controller.Data = view;
							return new DataViewBinding(this, controller, parts.Key, parts.Value);
						}
					}
				}

				// Example message: "a.trace is not currently being replayed."
				controller.InactiveMessage = parts.Key + " is not currently being replayed.";
				return new DataViewBinding(this, controller, parts.Key, parts.Value);
			}

			/// <summary>
			/// Replaces the session and reattaches every open view. A snapshot is iterated because
			/// a binding can be removed from the set while this loop runs, for example when its
			/// document is closed.
			/// </summary>
			public void SetSession(ITraceViewingSession session)
			{
				this.session = session;
				foreach (DataViewBinding binding in openViews.ToArray())
					binding.Reattach(session);
			}

			/// <summary>
			/// Ties one open document's controller to its trace path and view ID for the lifetime
			/// of the document.
			/// </summary>
			private class DataViewBinding : IDisposable
			{
				private TraceDocumentManager owner;
				private TraceDataViewToolControl.ControllerImpl controller;
				private readonly string traceFilePath;
				private readonly string viewId;

				public DataViewBinding(TraceDocumentManager owner, TraceDataViewToolControl.ControllerImpl controller, string traceFilePath, string viewId)
				{
					this.owner = owner;
					this.controller = controller;
					this.traceFilePath = traceFilePath;
					this.viewId = viewId;
					this.owner.openViews.Add(this);
				}

				public void Dispose()
				{
					owner.openViews.Remove(this);
				}

				/// <summary>
				/// Closes the document when the new session is null or replays a different file.
				/// For the same file, only a binding still showing an inactive message is filled
				/// in; one that already has data keeps it. A missing view throws, is logged, and
				/// leaves the binding inactive.
				/// </summary>
				public void Reattach(ITraceViewingSession session)
				{
					if (StringComparer.InvariantCultureIgnoreCase.Compare(session != null ? session.TraceFilePath : null, traceFilePath) != 0)
					{
						owner.host.Owner.ConsoleFocusService.CloseDocument(JoinTracePath(traceFilePath, viewId), false);
						return;
					}

					if (controller.InactiveMessage != null)
					{
						try
						{
							controller.Data = session.ViewManager.LocateViewByUniqueID(viewId) ?? throw new Exception("No view '" + viewId + "' in '" + traceFilePath + "'");
							controller.InactiveMessage = null;
						}
						catch (Exception ex)
						{
							Diagnostics2.Log.Error(ex, "failed to reattach backend to the trace data view for " + traceFilePath);
						}
					}
				}
			}
		}

		/// <summary>
		/// Slot order is priority order: SetViewSlot prefers later members, so Other outranks
		/// Replay, Explorer and Project3.
		/// </summary>
		private enum ViewSlot
		{
			Project3,
			Explorer,
			Replay,
			Other,
		}
	}

	/// <summary>
	/// Presents the startup project to the coverage reports control by its project file path and
	/// settings.
	/// </summary>
	private class StartupProjectWithCoverage : CoverageReportsToolControl.IProjectWithReports
	{
		private VisualGDBProjectSettings2 _Settings;
		private string fullProjectPath;

		public StartupProjectWithCoverage(VisualGDBProjectSettings2 settings, string fullProjectPath) { _Settings = settings; this.fullProjectPath = fullProjectPath; }

		/// <summary>
		/// Example: a path ending in "Demo.vcxproj" gives the name "Demo".
		/// </summary>
		public string Name { get { return Path.GetFileNameWithoutExtension(fullProjectPath); } }

		public IProjectInfo Project
		{
			// The project is looked up on every access, so this yields null once the project is no
			// longer open.
			get { return AppHost.Instance.GetProjectOrNull(fullProjectPath); }
		}

		public VisualGDBProjectSettings2 Settings
		{
			get { return _Settings; }
		}

		/// <summary>
		/// Resolves the report directory through a PathSegments built with default context and
		/// flags. Any exception gives null instead of propagating.
		/// </summary>
		public string GetCoverageReportDirectory()
		{
			try
			{
				Diagnostics2.DebugLog?.Warning("This should not get called every 500 msec when the coverage viewer is active");

				using (var debugGen = new PathSegments(_Settings, AppHost.ActionRunner.Connections, null, PathSegments.ContextKind.Default, ContextFlags.Default, null))
					return debugGen.GetCoverageOrTraceReportDirectory();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Remote debug settings always qualify. Embedded settings qualify only if the trace or
		/// code-coverage settings name a non-empty report directory. Any other type, and null,
		/// gives false.
		/// </summary>
		public static bool IsCoverageSupportedByProjectType(DebugSubsystemSettingsBase debugSettings)
		{
			if (debugSettings is RemoteDebugSubsystemSettings)
				return true;

			if (debugSettings is EmbeddedDebugSubsystemSettings ds)
			{
				if (!string.IsNullOrEmpty(ds.TraceSettings?.CoverageReportDirectory))
					return true;
				if (!string.IsNullOrEmpty(ds.CodeCoverage?.CoverageReportDirectory))
					return true;
			}
			return false;
		}
	}

	#region Android Commands

	/// <summary>
	/// Toolstrip command that opens the Android settings dialog.
	/// </summary>
	private class AndroidSettings : CommandBase3
	{
		public AndroidSettings(AddIn parent) : base(parent, CommandPlacement.ToolstripMenu, true, CommandGroup.AndroidSettings, null) { }

		public override void Execute()
		{
            new AndroidSettingsForm().ShowDialogTracked();
		}
	}

	/// <summary>
	/// Toolstrip command that opens the Android frameworks selection dialog.
	/// </summary>
	private class AndroidFrameworks : CommandBase3
	{
		public AndroidFrameworks(AddIn parent) : base(parent, CommandPlacement.ToolstripMenu, true, CommandGroup.AndroidFrameworks, null) { }

		public override void Execute()
		{
            new AndroidFrameworksSelection().ShowDialogTracked();
		}
	}

	/// <summary>
	/// Toolstrip command that opens the Android compatibility center dialog.
	/// </summary>
	private class AndroidCompatCenter : CommandBase3
	{
		public AndroidCompatCenter(AddIn parent) : base(parent, CommandPlacement.ToolstripMenu, true, CommandGroup.AndroidCompatCenter, null) { }

		public override void Execute()
		{
            new AndroidMatchingCompatCenterForm().ShowDialogTracked();
		}
	}

	/// <summary>
	/// Toolstrip command that starts the Android SDK tool through AndroidLauncher.
	/// </summary>
	private class AndroidSDKManager : CommandBase3
	{
		public AndroidSDKManager(AddIn parent) : base(parent, CommandPlacement.ToolstripMenu, true, CommandGroup.AndroidSDKManager, null) { }

		public override void Execute()
		{
			AndroidLauncher.StartAndroidTool();
		}
	}

	private class AndroidAVDManager : CommandBase3
	{
		public AndroidAVDManager(AddIn parent) : base(parent, CommandPlacement.ToolstripMenu, true, CommandGroup.AndroidAVDManager, null) { }

		/// <summary>
		/// Starts avdmanager if present, otherwise falls back to android.bat with "avd" in its own
		/// folder, and offers the settings dialog if neither exists. Both launches set JAVA_HOME
		/// from the configured JDK; that requires UseShellExecute to be false, since .NET applies
		/// EnvironmentVariables only then.
		/// </summary>
		public override void Execute()
		{
			string avdManagerEXE = SdkTools.AvdManagerPath;
			string androidEXE = SdkTools.AndroidBatPath;

			if (File.Exists(avdManagerEXE))
			{
				Process.Start(new ProcessStartInfo(avdManagerEXE) { EnvironmentVariables = { ["JAVA_HOME"] = AppHost.ActionRunner.Settings.Android.Tools.JDKPath }, UseShellExecute = false });
			}
			else if (File.Exists(androidEXE))
			{
				Process.Start(new ProcessStartInfo() { FileName = androidEXE, Arguments = "avd", WorkingDirectory = Path.GetDirectoryName(androidEXE), EnvironmentVariables = { ["JAVA_HOME"] = AppHost.ActionRunner.Settings.Android.Tools.JDKPath }, UseShellExecute = false, CreateNoWindow = true });
			}
			else if (ErrorReporter.AskYesNo("Android SDK path is not set correctly. Do you want to set it now?"))
			{
                new AndroidSettingsForm().ShowDialogTracked();
			}
		}
	}

	/// <summary>
	/// Shared flow for Android commands that need a launcher for the startup project; subclasses
	/// supply only the final action.
	/// </summary>
	private abstract class AndroidLaunchCommandBase : CommandBase3
	{
		protected abstract void DoExecuteOrThrowException(AndroidLauncher launcher, ProjectSettingsFileInfo settingsFile);

		protected AndroidLaunchCommandBase(AddIn parent, ContextCommandId command, string menuGUID) : base(parent, CommandPlacement.BeforeCompile, true, command, menuGUID) { }
		protected AndroidLaunchCommandBase(AddIn parent, CommandGroup ctype, string menuGUID) : base(parent, CommandPlacement.BeforeCompile, true, ctype, menuGUID) { }

		/// <summary>
		/// Checks run in order: edition, then NDK (re-checked after the settings dialog in case the
		/// user cancelled), then the startup project. A launcher is first tried from the project
		/// folder when the platform is "Android". Failures there are swallowed so the
		/// settings-based path below can still be used. Cancellation is ignored and every other
		/// exception is reported.
		/// </summary>
		public override void Execute()
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
			{
				ErrorReporter.ShowMessage("Your edition of VisualGDB does not support Android projects!");
				return;
			}
			if (!AndroidToolchainDetector.Instance.HasNdk)
			{
				if (ErrorReporter.AskYesNo("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsForm().ShowDialogTracked();

				if (!AndroidToolchainDetector.Instance.HasNdk)
					return;
			}

			EnvDTE.Project dteProj = ProjectLocator.GetStartupProjectOrThrow(Instance.Dte);
			LaunchSettings af = ProjectLocator.GetLaunchSettings(dteProj, false, null);

			AndroidLauncher androidLauncher = null;
			try
			{
				if (af.platform == "Android")
					androidLauncher = new AndroidLauncher(null, Path.GetDirectoryName(dteProj.FullName));
			}
			catch { }

			try
			{
				if (androidLauncher == null)
				{
					DebugLaunchContext settings;

					// An .androidproj file supplies its own launch settings; any other project
					// must have an existing settings file, which is loaded and wrapped with its
					// project info.
					if (dteProj.FullName != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(dteProj.FullName), ".androidproj") == 0)
						settings = new DebugLaunchContext(LaunchSettingsFactory.CreateFromAndroidProjectFile(dteProj.FullName), AppHost.ActionRunner.Connections, new GDBSessionLaunchOptions(null), null, LaunchMode.Default, PathSegments.ContextKind.Default);
					else
					{
						if (af.settingsFilePath == null)
						{
							ErrorReporter.ShowMessage("Cannot find a VisualGDB-based project. Please create a project with VisualGDB wizard and set it as a startup project.");
							return;
						}

						if (!File.Exists(af.settingsFilePath))
						{
							ErrorReporter.ShowMessage(af.settingsFilePath + " does not exist!");
							return;
						}

						VisualGDBProjectSettings2 dbpSettings = ProjectFileHelper.LoadSettings(LaunchSettings.ToSettingsFileInfo(af));
						settings = new DebugLaunchContext(dbpSettings, AppHost.ActionRunner.Connections, new GDBSessionLaunchOptions(LaunchSettingsFactory.CreateProjectInfo(Instance.WrapProject(dteProj, true), dbpSettings)), null, LaunchMode.Default, PathSegments.ContextKind.Default);
					}

					androidLauncher = new AndroidLauncher(settings, true);
					if (!androidLauncher.HasManifest)
					{
						// A stand-alone native executable of the project's Android build has no manifest.
						if ((settings.ApkLocator as AndroidBuildContext)?.FindStandaloneApplication(settings) != null)
							throw new Exception("This command is not supported for command-line Android executables");
						else
							throw new Exception("Manifest file does not exist");
					}
				}
				// Runs the subclass action with the settings file described by the same launch
				// settings.
				DoExecuteOrThrowException(androidLauncher, LaunchSettings.ToSettingsFileInfo(af));
			}
			catch (OperationCanceledException) { }
			catch (Exception e) { ErrorReporter.ReportException(e); }
		}
	}

	/// <summary>
	/// Deploy command: calls ReadDebugMode on the launcher and reports success once it returns.
	/// </summary>
	private class AndroidDeploy : AndroidLaunchCommandBase
	{
		public AndroidDeploy(AddIn parent) : base(parent, CommandGroup.AndroidDeploy, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

		protected override void DoExecuteOrThrowException(AndroidLauncher launcher, ProjectSettingsFileInfo settingsFile)
		{
			launcher.ReadDebugMode(settingsFile);
			ErrorReporter.ShowMessage("The application has been deployed successfully.");
		}
	}

	/// <summary>
	/// Remove command: uninstalls the package and reports success once it returns.
	/// </summary>
	private class AndroidRemove : AndroidLaunchCommandBase
	{
		public AndroidRemove(AddIn parent) : base(parent, CommandGroup.AndroidRemove, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

		protected override void DoExecuteOrThrowException(AndroidLauncher launcher, ProjectSettingsFileInfo settingsFile)
		{
			launcher.UninstallPackage();
			ErrorReporter.ShowMessage("The app has been uninstalled successfully.");
		}
	}

	/// <summary>
	/// Launch command: calls ReadStartupActivity on the launcher and reports success once it
	/// returns.
	/// </summary>
	private class AndroidLaunch : AndroidLaunchCommandBase
	{
		public AndroidLaunch(AddIn parent) : base(parent, CommandGroup.AndroidLaunch, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

		protected override void DoExecuteOrThrowException(AndroidLauncher launcher, ProjectSettingsFileInfo settingsFile)
		{
			launcher.ReadStartupActivity(settingsFile);
			ErrorReporter.ShowMessage("The application has been started successfully. Please check the screen of your device.");
		}
	}

	/// <summary>
	/// Runs the same edition and NDK checks as the other Android commands, then uses the shared GDB
	/// startup-project launch.
	/// </summary>
	private class AndroidDebug : CommandBase3
	{
		public const string CommandText = "Debug Android App";

		public AndroidDebug(AddIn parent) : base(parent, CommandPlacement.BeforeCompile, true, CommandGroup.AndroidDebug, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

		public override void Execute()
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
			{
				ErrorReporter.ShowMessage("Your edition of VisualGDB does not support Android projects.");
				return;
			}

			if (!AndroidToolchainDetector.Instance.HasNdk)
			{
				if (ErrorReporter.AskYesNo("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsForm().ShowDialogTracked();

				if (!AndroidToolchainDetector.Instance.HasNdk)
					return;
			}

			LaunchGDBProject.DoDebugStartupProject(Instance);
		}
	}

	/// <summary>
	/// Toggle command whose check mark mirrors the DebugAppStartup setting, read once at
	/// construction.
	/// </summary>
	private class AndroidDebugStartup : CommandBase3
	{
		public AndroidDebugStartup(AddIn parent) : base(parent, CommandPlacement.BeforeCompile, true, NamedCommand.DebugAndroidAppStartup, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
			Checked = AppHost.ActionRunner.Settings.Android.Debug.DebugAppStartup;
		}

		public override void Execute()
		{
			// The chained assignment stores the flipped setting first, then copies that new value
			// into Checked; the settings are saved right away.
			Checked = AppHost.ActionRunner.Settings.Android.Debug.DebugAppStartup = !AppHost.ActionRunner.Settings.Android.Debug.DebugAppStartup;
			AppHost.ActionRunner.Settings.Save();
		}
	}

	/// <summary>
	/// Toggle for DoNotQueryAllSourceFiles, flipped, mirrored in Checked and saved the same way.
	/// </summary>
	private class AndroidDisableSourceQuery : CommandBase3
	{
		public AndroidDisableSourceQuery(AddIn parent) : base(parent, CommandPlacement.BeforeCompile, true, NamedCommand.DoNotQuerySourcePaths, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
			Checked = AppHost.ActionRunner.Settings.Android.Debug.DoNotQueryAllSourceFiles;
		}

		public override void Execute()
		{
			Checked = AppHost.ActionRunner.Settings.Android.Debug.DoNotQueryAllSourceFiles = !AppHost.ActionRunner.Settings.Android.Debug.DoNotQueryAllSourceFiles;
			AppHost.ActionRunner.Settings.Save();
		}
	}

	/// <summary>
	/// Toggle for DebugDeployedApp, flipped, mirrored in Checked and saved the same way.
	/// </summary>
	private class AndroidDebugDeployed : CommandBase3
	{
		public AndroidDebugDeployed(AddIn parent) : base(parent, CommandPlacement.BeforeCompile, true, NamedCommand.DebugDeployedApp, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
			Checked = AppHost.ActionRunner.Settings.Android.Debug.DebugDeployedApp;
		}

		public override void Execute()
		{
			Checked = AppHost.ActionRunner.Settings.Android.Debug.DebugDeployedApp = !AppHost.ActionRunner.Settings.Android.Debug.DebugDeployedApp;
			AppHost.ActionRunner.Settings.Save();
		}
	}

	private class AndroidViewLog : CommandBase3
	{
		public AndroidViewLog(AddIn parent) : base(parent, CommandPlacement.ToolstripMenu, true, CommandGroup.AndroidViewLog, null) { }

		public override void Execute()
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
			{
				ErrorReporter.ShowMessage("Your edition of VisualGDB does not support Android projects.");
				return;
			}

			if (!AndroidToolchainDetector.Instance.HasNdk)
			{
				if (ErrorReporter.AskYesNo("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsForm().ShowDialogTracked();

				if (!AndroidToolchainDetector.Instance.HasNdk)
					return;
			}

			// Makes the logcat window visible and, through the activation callback, starts logging
			// via a device picker.
			try { Instance.logCatWindow.ActivateWindow((LogcatControl c) => AndroidLauncher.LaunchWithDevicePicker(c), ToolWindowActivationMode.EnsureVisible); }
			catch (OperationCanceledException) { }
			catch (Exception e) { ErrorReporter.ReportException(e); }
		}
	}

	private class OpenAndroidFileManager : CommandBase3
	{
		public OpenAndroidFileManager(AddIn parent) : base(parent, CommandPlacement.ToolstripMenu, true, CommandGroup.OpenAndroidFileManager, null) { }

		public override void Execute()
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
			{
				ErrorReporter.ShowMessage("Your edition of VisualGDB does not support Android projects.");
				return;
			}

			if (!AndroidToolchainDetector.Instance.HasNdk)
			{
				if (ErrorReporter.AskYesNo("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsForm().ShowDialogTracked();

				if (!AndroidToolchainDetector.Instance.HasNdk)
					return;
			}

			// Activates the file manager window implicitly and refreshes its model.
			try { Instance.AndroidFileManagerWindow.ActivateWindow((FileManagerModel c) => c.Refresh(), ToolWindowActivationMode.Implicit); }
			catch (OperationCanceledException) { }
			catch (Exception e) { ErrorReporter.ReportException(e); }
		}
	}

	private class AndroidOpenShell : CommandBase3
	{
		public AndroidOpenShell(AddIn parent) : base(parent, CommandPlacement.ToolstripMenu, true, CommandGroup.AndroidOpenShell, null) { }

		public override void Execute()
		{
			// The whole body, including the settings dialog, is inside the try, so any exception
			// is reported; cancellation gets no separate handling here.
			try
			{
				if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
				{
					ErrorReporter.ShowMessage("Your edition of VisualGDB does not support Android projects!");
					return;
				}

				if (!AndroidToolchainDetector.Instance.HasNdk)
				{
					if (ErrorReporter.AskYesNo("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                        new AndroidSettingsForm().ShowDialogTracked();

					if (!AndroidToolchainDetector.Instance.HasNdk)
						return;
				}

				AndroidLauncher.ShowDevices();
			}
			catch (Exception e)
			{
				ErrorReporter.ReportException(e);
			}
		}
	}
	#endregion

	#region LaunchGDBProject

	/// <summary>
	/// Debug-menu command that launches the startup project under GDB.
	/// </summary>
	private class LaunchGDBProject : CommandBase3
	{
		public const string CommandText = "Start Debugging with GDB";

		public LaunchGDBProject(AddIn parent) : base(parent, CommandPlacement.Debug, false, CommandGroup.LaunchGDBProject, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

		public override void Execute()
		{
			DoDebugStartupProject(Instance);
		}

		/// <summary>
		/// Shared with AndroidDebug. Resolves launch options for the startup project (both project
		/// arguments null) and starts the debugger host; any failure is reported rather than
		/// thrown.
		/// </summary>
		public static void DoDebugStartupProject(AddIn Instance)
		{
			try { Instance.launchGDBPlatformsDebuggerHost(LaunchOptionsResolver.GetLaunchOptions(Instance, null, null), false); }
			catch (Exception e) { ErrorReporter.ReportException(e); }
		}
	}
	#endregion

	public class RecordIntegrationTest : CommandBase3
	{
		public RecordIntegrationTest(AddIn parent) : base(parent, CommandPlacement.IntegrationTest, false, CommandGroup.RecordIntegrationTest, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

		public override void Execute()
		{
			DoExecute(Instance, null);
		}

		/// <summary>
		/// Starts a debug session that records an integration test. Steps: require the Custom
		/// edition; default to the startup project; clear breakpoints after confirming; find or
		/// create a tests file; resolve launch options; set the file to record and launch. A null
		/// explicit file means the project's first tests file is used.
		/// </summary>
		public static void DoExecute(AddIn instance, EnvDTE.Project prj, string explicitTestSettingsFile = null)
		{
			var gpi = instance;

			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			{
				ErrorReporter.ShowMessage("This feature requires a Custom edition of VisualGDB");
				return;
			}

			if (prj == null)
				prj = ProjectLocator.GetStartupProjectOrThrow(gpi.Dte2);

			var dte = gpi.Dte2;
			if (dte.Debugger.Breakpoints.Count > 0)
			{
				if (!ErrorReporter.AskYesNo("Recording an Embedded Integration Test will remove all existing breakpoints, stop the program at the entry point and record further debug actions. Proceed?"))
					return;

				// The breakpoints are copied to an array first, since deleting while enumerating
				// the live collection would change it.
				foreach (EnvDTE.Breakpoint b in dte.Debugger.Breakpoints.OfType<EnvDTE.Breakpoint>().ToArray())
					b.Delete();
			}

			var adder = new EnvProjectWrapper(gpi, prj);
			var actualTestSettingsFile = explicitTestSettingsFile;
			if (actualTestSettingsFile == null)
			{
				string[] settings = adder.GetPropertyValues(".vgdbtests");
				if (settings == null || settings.Length == 0)
				{
					if (!ErrorReporter.AskYesNo(adder.Name2 + " does not include any files defining integration tests. Do you want to create one?"))
						return;

					// The file goes next to the project as its name with the extension changed.
					// Example: project "Demo" in folder D gives D\Demo.vgdbtests, while a name
					// "My.App" gives My.vgdbtests.
					string settingsFile = Path.Combine(Path.GetDirectoryName(prj.FullName), Path.ChangeExtension(prj.Name, ".vgdbtests"));
					// An existing file is kept as is; only a missing one gets an empty test set.
					if (!File.Exists(settingsFile))
						BSPEngine.XmlTools.SaveObject(new VisualGDBTestSet(), settingsFile);

					// CMake projects record the tests file in their settings; other projects get
					// it added under an "Integration Tests" folder whose second argument is the
					// extension without its dot.
					var memProject = adder.GetProjectExtension() as CMakeProject;
					if (memProject != null)
						memProject.SetTestSettingsFile(settingsFile);
					else
					{
						using (IProjectEditContext ctx = adder.CreateEditContext("Adding integration tests"))
							ctx.RootFolder.AddFolder("Integration Tests", ".vgdbtests".TrimStart('.')).AddFileByFullPath(settingsFile, null);
					}

					// The project is queried again to confirm the file was really added before
					// continuing.
					settings = adder.GetPropertyValues(".vgdbtests");
					if (settings == null || settings.Length == 0)
					{
						ErrorReporter.ShowMessage("Failed to add " + settingsFile + " to the project. Please add it manually via Add->Existing Item.");
						return;
					}
					prj = adder.Project2;
				}
				// If the project lists several tests files, the first one is used.
				actualTestSettingsFile = settings[0];
			}

			GDBSessionLaunchOptions launchOptions = null;
			// A resolution failure is reported and ends the command without launching.
			try { launchOptions = LaunchOptionsResolver.GetLaunchOptions(gpi, prj, null); }
			catch (Exception e) { ErrorReporter.ReportException(e); return; }
			if (!launchOptions.MainSettingsFile.SettingsFileExists)
			{
				ErrorReporter.ShowMessage("Cannot determine VisualGDB settings file for the startup project");
				return;
			}

			if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
				launchOptions.IntegrationTestFileToRecord = actualTestSettingsFile;

			gpi.launchGDBPlatformsDebuggerHost(launchOptions, false);
		}
	}

	public partial class ArduinoCommand : CommandBase3
	{
		/// <summary>
		/// Delegate applied to an ArduinoProject; being readonly, it can only be assigned in an
		/// initializer or constructor.
		/// </summary>
		private readonly Action<ArduinoProject> _Action;
	}
}
