/*
 * Connects tracing sessions to the IDE's trace tool windows and defines the Android,
 * integration-test, coverage and Arduino menu commands. EventBridge2 keeps candidate sessions in
 * numbered slots; each change goes through SetSlot, which picks the highest-numbered non-empty
 * slot and hands that session to ApplySession. ApplySession resumes the chosen session, pauses the
 * previous one, opens or disables the tool windows, and passes the viewing session to Hub.
 * TraceDataViewHost keeps every open data-view controller registered so that each one can reattach
 * when a new session appears. The command classes check the edition and the SDK settings before
 * acting, and report failures through Dialogs2.
 */
using BSPEngine;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AlviVia;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Backend.Embedded.IntegrationTests;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.VSPackage;

internal partial class IdeCommandSet : CommandBase, IDisposable
{
	internal partial class EventBridge2 : ITracingGUIHost, IDisposable
	{
		/// <summary>
		/// Keeps the session so its methods can be passed as callbacks to ShowForReason. The
		/// callback may run after ApplySession has already returned.
		/// </summary>
		private sealed class TracingSessionHolder
		{
			public ITraceViewingSession session;

			internal void InitializeTracePointsTool(TracePointsToolControl control)
			{
				control.Initialize(this.session);
			}

			internal void InitializeTracePointsFallback(TracePointsToolControl control)
			{
				control.Initialize(this.session);
			}

			internal void InitializeTraceDataTool(TraceDataToolControl control)
			{
				control.Initialize(this.session);
			}
		}

		/// <summary>
		/// Keeps a view state so that either tool control's controller can apply it from a
		/// callback.
		/// </summary>
		private sealed class ViewStateHolder
		{
			public TraceViewState view;

			internal void ApplyToTraceData(TraceDataToolControl control)
			{
				control.Controller.ApplyView(this.view);
			}

			internal void ApplyToTracePoints(TracePointsToolControl control)
			{
				control.Controller.ApplyView(this.view);
			}
		}

		/// <summary>
		/// Handle for a replay session. Disposing it stops the replay and, unless it was handed
		/// over, empties the Replay slot.
		/// </summary>
		private class ReplaySessionHandle : IReplaySessionHandle, IDisposable
		{
			private EventBridge2 manager;

			private DebugStopInfo session;

			/// <summary>
			/// Set by MarkHandedOver; once true, Dispose leaves the Replay slot alone.
			/// </summary>
			private bool handedOver;

			private bool isActive;

			private EventHandler stoppedHandlers;

			public bool IsActive
			{
				get
				{
					return isActive;
				}
				private set
				{
					isActive = value;
				}
			}

			/// <summary>
			/// Subscriptions use a compare-and-swap loop: if another thread changes stoppedHandlers
			/// between the read and the swap, the loop retries on the fresh value, so no concurrent
			/// add or remove is lost.
			/// </summary>
			public event EventHandler Stopped
			{
				add
				{
					EventHandler eventHandler = stoppedHandlers;
					EventHandler eventHandler2;
					do
					{
						eventHandler2 = eventHandler;
						EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
						eventHandler = Interlocked.CompareExchange(ref stoppedHandlers, value2, eventHandler2);
					}
					while ((object)eventHandler != eventHandler2);
				}
				remove
				{
					EventHandler eventHandler = stoppedHandlers;
					EventHandler eventHandler2;
					do
					{
						eventHandler2 = eventHandler;
						EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
						eventHandler = Interlocked.CompareExchange(ref stoppedHandlers, value2, eventHandler2);
					}
					while ((object)eventHandler != eventHandler2);
				}
			}

			public ReplaySessionHandle(EventBridge2 manager, DebugStopInfo session)
			{
				this.manager = manager;
				this.session = session;
				IsActive = true;
			}

			/// <summary>
			/// Steps run in this order: IsActive turns false before Stopped is raised, so handlers
			/// see an inactive handle. The session is passed to ActionDisposable.i before the slot
			/// is cleared, which then lets SetSlot fall back to a lower slot.
			/// </summary>
			public void Dispose()
			{
				IsActive = false;
				stoppedHandlers?.Invoke(this, EventArgs.Empty);
				ActionDisposable.i(ref session);
				if (!handedOver)
				{
					manager.SetSlot(SessionSlot.Replay, null);
				}
			}

			public void MarkHandedOver()
			{
				handedOver = true;
			}
		}

		/// <summary>
		/// Tracks the data-view controllers that are open and points them at the trace file's views
		/// when a matching session is attached.
		/// </summary>
		public class TraceDataViewHost
		{
			/// <summary>
			/// Added to the host's set on construction and removed on Dispose. Its file path and
			/// view ID let it find its view again in a later session.
			/// </summary>
			private class ControllerRegistration : IDisposable
			{
				private TraceDataViewHost host;

				private VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TraceDataViewToolControl.ControllerImpl controller;

				private readonly string filePath;

				private readonly string viewId;

				public ControllerRegistration(TraceDataViewHost host, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TraceDataViewToolControl.ControllerImpl controller, string filePath, string viewId)
				{
					this.host = host;
					this.controller = controller;
					this.filePath = filePath;
					this.viewId = viewId;
					this.host.registrations.Add(this);
				}

				public void Dispose()
				{
					host.registrations.Remove(this);
				}

				/// <summary>
				/// If the session is null or belongs to another trace file (compared
				/// case-insensitively), the combined path goes to CommandRouter.y3 and the
				/// controller is left as it is. Otherwise, only a controller that is still showing
				/// an inactive message gets its view looked up again. A view that is missing raises
				/// an exception, which is logged, and the message stays.
				/// </summary>
				public void Reattach(ITraceViewingSession session)
				{
					if (StringComparer.InvariantCultureIgnoreCase.Compare(session?.TraceFilePath, this.filePath) != 0)
					{
						host.owner.host.CommandRouter.y3(CombinePath(this.filePath, this.viewId), false);
						return;
					}
					if (controller.InactiveMessage != null)
					{
						try
						{
							controller.Data = (session.ViewManager.LocateViewByUniqueID(this.viewId) ?? throw new Exception("No view '" + this.viewId + "' in '" + this.filePath + "'"));
							controller.InactiveMessage = null;
						}
						catch (Exception ex)
						{
							Diagnostics2.Log.Error(ex, "failed to reattach backend to the trace data view for " + this.filePath);
						}
					}
				}
			}

			private EventBridge2 owner;

			private ITraceViewingSession currentSession;

			private HashSet<ControllerRegistration> registrations = new HashSet<ControllerRegistration>();

			public TraceDataViewHost(EventBridge2 owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// For example, "a.trace" and "v1" give "a.trace\v1". CreateController splits paths in
			/// this form on '\\'.
			/// </summary>
			public static string CombinePath(string filePath, string viewId)
			{
				return filePath + "\\" + viewId;
			}

			/// <summary>
			/// Opens the view as a document whose moniker is the combined path, in the editor type
			/// registered for TraceDataViewWindowType. ThrowOnFailure turns a failed HRESULT into
			/// an exception. The return is null if the document view is not an IFrameDocument.
			/// </summary>
			public ITraceDataViewPresenter OpenDataView(ITraceDataViewBase dataView)
			{
				ServiceProvider serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)owner.host.Dte2);
				// Without a trace file there is no moniker, so the view cannot be opened.
				if (dataView.RelatedTraceFile == null)
				{
					throw new Exception("Unknown trace file path");
				}
				Guid guid = typeof(TraceDataViewWindowType).GUID;
				Guid logicalView = default(Guid);
				ErrorHandler.ThrowOnFailure((serviceProvider.GetService(typeof(IVsUIShellOpenDocument)) as IVsUIShellOpenDocument).OpenDocumentViaProjectWithSpecific(CombinePath(dataView.RelatedTraceFile, dataView.PersistentViewID), 3u, ref guid, null, ref logicalView, out var _, out var _, out var _, out var frame));
				frame.Show();
				frame.SetProperty((int)__VSFPROPID.VSFPROPID_Caption, dataView.WindowTitle);
				frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var docView);
				return (docView as IFrameDocument)?.g_2_2<ITraceDataViewPresenter>();
			}

			internal IDisposable CreateController(string path, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TraceDataViewToolControl.ControllerImpl controller)
			{
				KeyValuePair<string, string> keyValuePair = TracePathParser.b2(path, '\\', null, null);
				if (keyValuePair.Key != null)
				{
					if (StringComparer.InvariantCultureIgnoreCase.Compare(this.currentSession?.TraceFilePath, keyValuePair.Key) == 0)
					{
						ITraceIndexCollection view = this.currentSession?.ViewManager.LocateViewByUniqueID(keyValuePair.Value);
						if (view != null)
						{
							controller.Data = view;
							return new ControllerRegistration(this, controller, keyValuePair.Key, keyValuePair.Value);
						}
					}
				}
				controller.InactiveMessage = keyValuePair.Key + " is not currently being replayed.";
				return new ControllerRegistration(this, controller, keyValuePair.Key, keyValuePair.Value);
			}

			/// <summary>
			/// Registrations are copied to an array first, so any that are added or removed during
			/// Reattach calls cannot break the enumeration.
			/// </summary>
			public void AttachSession(ITraceViewingSession session)
			{
				this.currentSession = session;
				ControllerRegistration[] array = Enumerable.ToArray(registrations);
				for (int i = 0; i < array.Length; i++)
				{
					array[i].Reattach(session);
				}
			}
		}

		/// <summary>
		/// The order matters: SetSlot picks the highest-numbered slot that is not empty. Alternate
		/// wins over Replay, Replay over Editor, and Editor over Project4.
		/// </summary>
		private enum SessionSlot
		{
			Project4,
			Editor,
			Replay,
			Alternate
		}

		/// <summary>
		/// When active is true, annotations and sidebars resume and Storage.b1 runs; when false,
		/// both are suspended. A null session, or one that implements neither interface, is
		/// ignored.
		/// </summary>
		private static void SetSessionSuspended(DebugStopInfo session, bool active)
		{
			VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITraceViewingSession traceViewingSession = session as VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITraceViewingSession;
			if (traceViewingSession != null && traceViewingSession.AnnotationManager != null)
			{
				traceViewingSession.AnnotationManager.SuspendAnnotations = !active;
			}
			VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITracepointCreatingSession tracepointCreatingSession = session as VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITracepointCreatingSession;
			if (tracepointCreatingSession != null)
			{
				if (tracepointCreatingSession.Storage != null & active)
				{
					tracepointCreatingSession.Storage.b1();
				}
				if (tracepointCreatingSession.SideBars != null)
				{
					tracepointCreatingSession.SideBars.SuspendSideBars = !active;
				}
			}
		}

		/// <summary>
		/// Returns early when the session is already active, so windows are not reshown for it. A
		/// trace viewing session opens the tracepoint list (reason HardwareTrace for a live
		/// session, SoftwareTrace otherwise) and the trace data window. Any other session,
		/// including null, detaches both controllers and disables the windows. activeSession is
		/// only set at the end, after the previous one has been paused.
		/// </summary>
		private void ApplySession(DebugStopInfo session)
		{
			TracingSessionHolder holder = new TracingSessionHolder();
			if ((object)session == activeSession)
			{
				return;
			}
			SetSessionSuspended(activeSession, false);
			SetSessionSuspended(session, true);
			holder.session = session as VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITraceViewingSession;
			if (holder.session != null)
			{
				if (holder.session is LiveTraceSession)
				{
					host.tracepointListWindow.ShowForReason(SoftwareTracingActivationReason.HardwareTrace, holder.InitializeTracePointsTool);
				}
				else
				{
					host.tracepointListWindow.ShowForReason(SoftwareTracingActivationReason.SoftwareTrace, holder.InitializeTracePointsFallback);
				}
				host.traceDataWindow.ShowForReason(SoftwareTracingActivationReason.TraceData, holder.InitializeTraceDataTool);
			}
			else
			{
				host.tracepointListWindow.GetControl()?.Controller.SetSession(null);
				host.tracepointListWindow.Deactivate();
				host.traceDataWindow.GetControl()?.Controller.SetSession(null);
				host.traceDataWindow.Disable();
			}
			Hub?.AttachSession(holder.session);
			activeSession = session;
		}

		/// <summary>
		/// Stores the session and recomputes the active one. Example: with Project4 and Editor
		/// filled, Editor is active; putting X in Replay makes X active, and clearing Replay brings
		/// Editor back. A session placed in a lower slot than the winner has its annotations
		/// suspended. Errors are logged, not thrown.
		/// </summary>
		private void SetSlot(SessionSlot slot, DebugStopInfo session)
		{
			try
			{
				int num = (int)slot;
				DebugStopInfo previous = sessionSlots[num];
				if ((object)previous == session)
				{
					return;
				}
				sessionSlots[num] = session;
				// Only the project slot's displaced session is passed to ActionDisposable.i.
				if (IsProjectSlot(slot))
				{
					ActionDisposable.i(ref previous);
				}
				DebugStopInfo current = null;
				// Walks down from the highest index; the loop condition stops at the first
				// non-empty slot.
				for (num = sessionSlots.Length - 1; num >= 0 && current == null; num--)
				{
					current = sessionSlots[num];
				}
				ApplySession(current);
				if ((object)current != session)
				{
					ITraceAnnotationManager annotationManager = (session as VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITraceViewingSession)?.AnnotationManager;
					if (annotationManager != null)
					{
						annotationManager.SuspendAnnotations = true;
					}
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to update active tracing session object");
			}
		}

		private static bool IsProjectSlot(SessionSlot slot)
		{
			return slot == SessionSlot.Project4;
		}

		/// <summary>
		/// Only project slots go to ActionDisposable.i here; sessions in the other slots are left
		/// untouched.
		/// </summary>
		public void Dispose()
		{
			for (int i = 0; i < sessionSlots.Length; i++)
			{
				if (IsProjectSlot((SessionSlot)i))
				{
					ActionDisposable.i(ref sessionSlots[i]);
				}
			}
			ActionDisposable.i(ref activeSession2);
		}

		/// <summary>
		/// Needs the Custom edition and a non-null session; otherwise the Editor slot is cleared.
		/// PostClearEditor is registered on the session through p1.
		/// </summary>
		public void AttachEditor(DebugStopInfo session)
		{
			if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && session != null)
			{
				if ((object)session.h1_2() != this)
				{
					session.k1_2(this);
				}
				SetSlot(SessionSlot.Editor, session);
				session.p1(PostClearEditor);
			}
			else
			{
				SetSlot(SessionSlot.Editor, null);
			}
		}

		public void DisplayMemoryBlock(IViewableMemoryBlock memoryBlock)
		{
			host.PackageCommon.ShowAdvancedToolWindow<AdvancedMemoryToolControl, AdvancedMemoryToolWindow>().DisplayMemoryBlock(memoryBlock);
		}

		public ITraceDataViewPresenter DisplayDataView(ITraceDataViewBase dataViewPrototype)
		{
			return Hub.OpenDataView(dataViewPrototype);
		}

		/// <summary>
		/// Null settings empty the Project4 slot; otherwise a new ProjectSessionInfo takes it.
		/// </summary>
		internal void AttachProject(VisualGDBProjectSettings2 settings, IProjectHandle project)
		{
			if (settings != null)
			{
				ProjectSessionInfo sessionInfo = new ProjectSessionInfo(settings, project);
				sessionInfo.k1_2((ITracingGUIHost)this);
				SetSlot(SessionSlot.Project4, sessionInfo);
			}
			else
			{
				SetSlot(SessionSlot.Project4, null);
			}
		}

		/// <summary>
		/// Index 0 is the Project4 slot. Nothing happens unless that session creates tracepoints.
		/// </summary>
		internal void FlushStorage()
		{
			(sessionSlots[0] as VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITracepointCreatingSession)?.Storage.a();
		}

		/// <summary>
		/// Does not change the slot directly. It posts ClearEditorSlot to the GUI synchronization
		/// context, so SetSlot runs there whichever thread raised the event.
		/// </summary>
		private void PostClearEditor(object sender, EventArgs e)
		{
			host.guiSyncContext.Post(ClearEditorSlot, (object)null);
		}

		private void ClearEditorSlot(object state)
		{
			SetSlot(SessionSlot.Editor, null);
		}
	}

	/// <summary>
	/// Coverage-report entry for the startup project. Project is looked up again from the path on
	/// every access.
	/// </summary>
	private class StartupProjectWithCoverage : VisualGDB.Add_In.Tool_Windows.WPF.CoverageReportsToolControl.IProjectWithReports
	{
		private VisualGDBProjectSettings2 _Settings;

		private string fullProjectPath;

		public string Name => Path.GetFileNameWithoutExtension(fullProjectPath);

		public IProjectHandle Project => ExtensionHost.ServiceLocator.h2().e4(fullProjectPath);

		public VisualGDBProjectSettings2 Settings => _Settings;

		public StartupProjectWithCoverage(VisualGDBProjectSettings2 settings, string fullProjectPath)
		{
			_Settings = settings;
			this.fullProjectPath = fullProjectPath;
		}

		/// <summary>
		/// Builds a short-lived LaunchSession from the stored settings and returns f3's result. Any
		/// exception gives null.
		/// </summary>
		public string GetCoverageReportDirectory()
		{
			try
			{
				DebugLog.b("This should not get called every 500 msec when the coverage viewer is active");
				using (LaunchSession session = new LaunchSession(_Settings, ExtensionHost.ServiceLocator.k_2(), null, LaunchSession.LaunchFlags.None, BuildMode.Normal, null, null, null))
				{
					return session.f3();
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Remote settings always support coverage. Embedded settings support it only if the trace
		/// settings or the code coverage settings name a non-empty report directory. Anything else,
		/// including null, gives false.
		/// </summary>
		public static bool IsCoverageSupportedByProjectType(DebugSubsystemSettingsBase debugSettings)
		{
			if (debugSettings is RemoteDebugSubsystemSettings)
			{
				return true;
			}
			if (debugSettings is EmbeddedDebugSubsystemSettings embeddedDebugSubsystemSettings)
			{
				if (!string.IsNullOrEmpty(embeddedDebugSubsystemSettings.TraceSettings?.CoverageReportDirectory))
				{
					return true;
				}
				if (!string.IsNullOrEmpty(embeddedDebugSubsystemSettings.CodeCoverage?.CoverageReportDirectory))
				{
					return true;
				}
			}
			return false;
		}
	}

	private class AndroidSettings : BuildTracker
	{
		public AndroidSettings(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.j, true, CommandGroup.AndroidSettings, null)
		{
		}

		public override void Execute()
		{
			((SdkSetupAction)new AndroidSdkSetupPage()).m();
		}
	}

	private class AndroidFrameworks : BuildTracker
	{
		public AndroidFrameworks(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.j, true, CommandGroup.AndroidFrameworks, null)
		{
		}

		public override void Execute()
		{
			((SdkSetupAction)new AndroidFrameworksPage()).m();
		}
	}

	private class AndroidCompatCenter : BuildTracker
	{
		public AndroidCompatCenter(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.j, true, CommandGroup.AndroidCompatCenter, null)
		{
		}

		public override void Execute()
		{
			((SdkSetupAction)new AndroidCompatCenterPage()).m();
		}
	}

	private class AndroidSDKManager : BuildTracker
	{
		public AndroidSDKManager(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.j, true, CommandGroup.AndroidSDKManager, null)
		{
		}

		public override void Execute()
		{
			AndroidLauncher.b();
		}
	}

	private class AndroidAVDManager : BuildTracker
	{
		public AndroidAVDManager(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.j, true, CommandGroup.AndroidAVDManager, null)
		{
		}

		/// <summary>
		/// Tries the AVD manager path first and the legacy tool with "avd" second; if neither file
		/// exists, it offers to open SDK setup. JAVA_HOME is set from the configured JDK path, and
		/// .NET only applies EnvironmentVariables when UseShellExecute is false.
		/// </summary>
		public override void Execute()
		{
			string avdManagerPath = AndroidToolPaths.f();
			string androidToolPath = AndroidToolPaths.b();
			if (File.Exists(avdManagerPath))
			{
				System.Diagnostics.Process.Start(new ProcessStartInfo(avdManagerPath)
				{
					EnvironmentVariables = 
					{
						["JAVA_HOME"] = ExtensionHost.ServiceLocator.j2().Android.Tools.JDKPath
					},
					UseShellExecute = false
				});
				return;
			}
			if (File.Exists(androidToolPath))
			{
				System.Diagnostics.Process.Start(new ProcessStartInfo
				{
					FileName = androidToolPath,
					Arguments = "avd",
					WorkingDirectory = Path.GetDirectoryName(androidToolPath),
					EnvironmentVariables = 
					{
						["JAVA_HOME"] = ExtensionHost.ServiceLocator.j2().Android.Tools.JDKPath
					},
					UseShellExecute = false,
					CreateNoWindow = true
				});
			}
			else if (Dialogs2.m("Android SDK path is not set correctly. Do you want to set it now?"))
			{
				((SdkSetupAction)new AndroidSdkSetupPage()).m();
			}
		}
	}

	/// <summary>
	/// Shared flow for commands that need an AndroidLauncher. Subclasses put their action in
	/// DoExecuteOrThrowException; the exceptions it throws are shown to the user, except
	/// cancellation, which is silent.
	/// </summary>
	private abstract class AndroidCommandBase : BuildTracker
	{
		protected abstract void DoExecuteOrThrowException(AndroidLauncher launcher, ProjectSettingsFileInfo settingsFile);

		protected AndroidCommandBase(IdeCommandSet parent, CommandKind kind, string guid)
			: base(parent, BuildTracker.CommandCategory.g, true, kind, guid)
		{
		}

		protected AndroidCommandBase(IdeCommandSet parent, CommandGroup id, string guid)
			: base(parent, BuildTracker.CommandCategory.g, true, id, guid)
		{
		}

		public override void Execute()
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
			{
				Dialogs2.s("Your edition of VisualGDB does not support Android projects!");
				return;
			}
			// The SDK check runs again after the setup page, so the command goes on only if the
			// user actually fixed the paths.
			if (!ly1.d.b())
			{
				if (Dialogs2.m("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
				{
					((SdkSetupAction)new AndroidSdkSetupPage()).m();
				}
				if (!ly1.d.b())
				{
					return;
				}
			}
			Project project = ProjectFinder.q(b.Dte);
			ProjectDescriptor descriptor = ProjectFinder.o(project, false, null);
			AndroidLauncher launcher = null;
			try
			{
				// For a project whose descriptor says "Android", the launcher is built from the
				// project directory. A failure here is swallowed and leaves launcher null, which
				// sends control to the settings-based path below.
				if (descriptor.e == "Android")
				{
					launcher = new AndroidLauncher(null, Path.GetDirectoryName(project.FullName));
				}
			}
			catch
			{
			}
			try
			{
				if (launcher == null)
				{
					ActivationContext context;
					// Projects ending in ".androidproj" (case-insensitive) build the context from
					// their own path. Other projects need descriptor.b to name an existing file,
					// or the user is told and the command stops.
					if (project.FullName != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(project.FullName), ".androidproj") == 0)
					{
						context = new ActivationContext(global::PathHelper.e(project.FullName), ExtensionHost.ServiceLocator.k_2(), new GDBSessionLaunchOptions(null), null, DebugMode.Normal, LaunchSession.LaunchFlags.Debugging);
					}
					else
					{
						if (descriptor.b == null)
						{
							Dialogs2.s("Cannot find a VisualGDB-based project. Please create a project with VisualGDB wizard and set it as a startup project.");
							return;
						}
						if (!File.Exists(descriptor.b))
						{
							Dialogs2.s(descriptor.b + " does not exist!");
							return;
						}
						VisualGDBProjectSettings2 projectSettings = SettingsLoader.q(ProjectDescriptor.a(descriptor));
						context = new ActivationContext(projectSettings, ExtensionHost.ServiceLocator.k_2(), new GDBSessionLaunchOptions(LaunchOptionsFactory.a(b.WrapProject(project, true), projectSettings)), null, DebugMode.Normal, LaunchSession.LaunchFlags.Debugging);
					}
					launcher = new AndroidLauncher((LaunchSession)context, true);
					// If z() fails, context.k() decides which error to show: "unsupported
					// command-line executable" or "missing manifest".
					if (!launcher.z())
					{
						if (context.k())
						{
							throw new Exception("This command is not supported for command-line Android executables");
						}
						throw new Exception("Manifest file does not exist");
					}
				}
				DoExecuteOrThrowException(launcher, ProjectDescriptor.a(descriptor));
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				Dialogs2.b(ex);
			}
		}
	}

	private class AndroidDeploy : AndroidCommandBase
	{
		public AndroidDeploy(IdeCommandSet parent)
			: base(parent, CommandGroup.AndroidDeploy, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
		}

		/// <summary>
		/// The success message is shown only if y2 returns normally; an exception skips it and
		/// reaches the base Execute's handler.
		/// </summary>
		protected override void DoExecuteOrThrowException(AndroidLauncher launcher, ProjectSettingsFileInfo settingsFile)
		{
			launcher.y2(settingsFile);
			Dialogs2.k1("The application has been deployed successfully.");
		}
	}

	private class AndroidRemove : AndroidCommandBase
	{
		public AndroidRemove(IdeCommandSet parent)
			: base(parent, CommandGroup.AndroidRemove, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
		}

		protected override void DoExecuteOrThrowException(AndroidLauncher launcher, ProjectSettingsFileInfo settingsFile)
		{
			launcher.k();
			Dialogs2.k1("The app has been uninstalled successfully.");
		}
	}

	private class AndroidLaunch : AndroidCommandBase
	{
		public AndroidLaunch(IdeCommandSet parent)
			: base(parent, CommandGroup.AndroidLaunch, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
		}

		protected override void DoExecuteOrThrowException(AndroidLauncher launcher, ProjectSettingsFileInfo settingsFile)
		{
			launcher.f1(settingsFile);
			Dialogs2.k1("The application has been started successfully. Please check the screen of your device.");
		}
	}

	private class AndroidDebug : BuildTracker
	{
		public const string CommandText = "Debug Android App";

		public AndroidDebug(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.g, true, CommandGroup.AndroidDebug, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
		}

		/// <summary>
		/// Runs the same edition and SDK checks as the other Android commands, then starts
		/// debugging the startup project the same way LaunchGDBProject does.
		/// </summary>
		public override void Execute()
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
			{
				Dialogs2.s("Your edition of VisualGDB does not support Android projects.");
				return;
			}
			if (!ly1.d.b())
			{
				if (Dialogs2.m("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
				{
					((SdkSetupAction)new AndroidSdkSetupPage()).m();
				}
				if (!ly1.d.b())
				{
					return;
				}
			}
			LaunchGDBProject.DoDebugStartupProject(b);
		}
	}

	private class AndroidDebugStartup : BuildTracker
	{
		/// <summary>
		/// Checked starts from the stored setting, so the menu state matches it from the start.
		/// </summary>
		public AndroidDebugStartup(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.g, true, CommandKind.m, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
			Checked = ExtensionHost.ServiceLocator.j2().Android.Debug.DebugAppStartup;
		}

		public override void Execute()
		{
			// Flips the stored flag, mirrors the new value into Checked, and saves the settings so
			// the change persists.
			Checked = (ExtensionHost.ServiceLocator.j2().Android.Debug.DebugAppStartup = !ExtensionHost.ServiceLocator.j2().Android.Debug.DebugAppStartup);
			ExtensionHost.ServiceLocator.j2().Save();
		}
	}

	private class AndroidDisableSourceQuery : BuildTracker
	{
		public AndroidDisableSourceQuery(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.g, true, CommandKind.e, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
			Checked = ExtensionHost.ServiceLocator.j2().Android.Debug.DoNotQueryAllSourceFiles;
		}

		public override void Execute()
		{
			// Same toggle-and-save pattern, applied to the source-file query flag.
			Checked = (ExtensionHost.ServiceLocator.j2().Android.Debug.DoNotQueryAllSourceFiles = !ExtensionHost.ServiceLocator.j2().Android.Debug.DoNotQueryAllSourceFiles);
			ExtensionHost.ServiceLocator.j2().Save();
		}
	}

	private class AndroidDebugDeployed : BuildTracker
	{
		public AndroidDebugDeployed(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.g, true, CommandKind.q, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
			Checked = ExtensionHost.ServiceLocator.j2().Android.Debug.DebugDeployedApp;
		}

		public override void Execute()
		{
			// Same toggle-and-save pattern, applied to the deployed-app debugging flag.
			Checked = (ExtensionHost.ServiceLocator.j2().Android.Debug.DebugDeployedApp = !ExtensionHost.ServiceLocator.j2().Android.Debug.DebugDeployedApp);
			ExtensionHost.ServiceLocator.j2().Save();
		}
	}

	private class AndroidViewLog : BuildTracker
	{
		public AndroidViewLog(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.j, true, CommandGroup.AndroidViewLog, null)
		{
		}

		public override void Execute()
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
			{
				Dialogs2.s("Your edition of VisualGDB does not support Android projects.");
				return;
			}
			if (!ly1.d.b())
			{
				if (Dialogs2.m("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
				{
					((SdkSetupAction)new AndroidSdkSetupPage()).m();
				}
				if (!ly1.d.b())
				{
					return;
				}
			}
			try
			{
				// The callback receives the log window binding. Show mode brings the window up;
				// the file manager below uses DoNotActivate instead.
				b.logCatWindow.ShowToolWindow(delegate(LogCatWindowBinding window)
				{
					AndroidLauncher.w(window);
				}, ToolWindowActivationMode.Show);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				Dialogs2.b(ex);
			}
		}
	}

	private class OpenAndroidFileManager : BuildTracker
	{
		public OpenAndroidFileManager(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.j, true, CommandGroup.OpenAndroidFileManager, null)
		{
		}

		public override void Execute()
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
			{
				Dialogs2.s("Your edition of VisualGDB does not support Android projects.");
				return;
			}
			if (!ly1.d.b())
			{
				if (Dialogs2.m("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
				{
					((SdkSetupAction)new AndroidSdkSetupPage()).m();
				}
				if (!ly1.d.b())
				{
					return;
				}
			}
			try
			{
				b.androidFilesWindow.ShowToolWindow(delegate(AndroidFilesWindowBinding window)
				{
					window.c();
				}, ToolWindowActivationMode.DoNotActivate);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				Dialogs2.b(ex);
			}
		}
	}

	private class AndroidOpenShell : BuildTracker
	{
		public AndroidOpenShell(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.j, true, CommandGroup.AndroidOpenShell, null)
		{
		}

		/// <summary>
		/// Unlike the other Android commands, the edition and SDK checks sit inside the try, and
		/// cancellation is not treated differently from other errors.
		/// </summary>
		public override void Execute()
		{
			try
			{
				if (!EditionChecker.IsAvailable(EditionChecker.Edition.Android, false))
				{
					Dialogs2.s("Your edition of VisualGDB does not support Android projects!");
					return;
				}
				if (!ly1.d.b())
				{
					if (Dialogs2.m("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
					{
						((SdkSetupAction)new AndroidSdkSetupPage()).m();
					}
					if (!ly1.d.b())
					{
						return;
					}
				}
				AndroidLauncher.p3();
			}
			catch (Exception ex)
			{
				Dialogs2.b(ex);
			}
		}
	}

	private class LaunchGDBProject : BuildTracker
	{
		public const string CommandText = "Start Debugging with GDB";

		public LaunchGDBProject(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.k, false, CommandGroup.LaunchGDBProject, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
		}

		public override void Execute()
		{
			DoDebugStartupProject(b);
		}

		/// <summary>
		/// Resolves launch options with no explicit project, which is left to
		/// LaunchOptionsResolver, then passes them to h1. Any failure is shown in a dialog.
		/// </summary>
		public static void DoDebugStartupProject(IdeCommandSet Instance)
		{
			try
			{
				Instance.h1(LaunchOptionsResolver.ResolveLaunchOptions(Instance, null, null), false);
			}
			catch (Exception ex)
			{
				Dialogs2.b(ex);
			}
		}
	}

	public class RecordIntegrationTest : BuildTracker
	{
		public RecordIntegrationTest(IdeCommandSet parent)
			: base(parent, BuildTracker.CommandCategory.i, false, CommandGroup.RecordIntegrationTest, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
		}

		public override void Execute()
		{
			DoExecute(b, null);
		}

		/// <summary>
		/// Needs the Custom edition. When prj is null, it falls back to ProjectFinder.q. Existing
		/// breakpoints are removed only after the user confirms. The test file is the explicit one
		/// or the first ".vgdbtests" item in the project; if there is none, one can be created.
		/// Recording then starts through h1.
		/// </summary>
		public static void DoExecute(IdeCommandSet instance, Project prj, string explicitTestSettingsFile = null)
		{
			IdeCommandSet commandSet = instance;
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			{
				Dialogs2.s("This feature requires a Custom edition of VisualGDB");
				return;
			}
			prj = prj ?? ProjectFinder.q(commandSet.Dte2);
			DTE dte = commandSet.Dte2;
			if (dte.Debugger.Breakpoints.Count > 0)
			{
				if (!Dialogs2.m("Recording an Embedded Integration Test will remove all existing breakpoints, stop the program at the entry point and record further debug actions. Proceed?"))
				{
					return;
				}
				// Copies the breakpoints to an array first, so deleting them does not change the
				// collection being enumerated.
				Breakpoint[] array = Enumerable.ToArray(Enumerable.OfType<Breakpoint>(dte.Debugger.Breakpoints));
				foreach (Breakpoint breakpoint in array)
				{
					breakpoint.Delete();
				}
			}
			IntegrationTestContext context = new IntegrationTestContext(commandSet, prj);
			string testSettingsFile = explicitTestSettingsFile;
			if (testSettingsFile == null)
			{
				string[] testFiles = context.GetPropertyValues(".vgdbtests");
				if (testFiles == null || testFiles.Length == 0)
				{
					if (!Dialogs2.m(context.ProjectName + " does not include any files defining integration tests. Do you want to create one?"))
					{
						return;
					}
					// For example, project "Blink" in folder D gives D\Blink.vgdbtests. An
					// existing file is kept, and an empty test set is written only when the file
					// is missing.
					string newTestFile = Path.Combine(Path.GetDirectoryName(prj.FullName), Path.ChangeExtension(prj.Name, ".vgdbtests"));
					if (!File.Exists(newTestFile))
					{
						XmlTools.SaveObject(new VisualGDBTestSet(), newTestFile);
					}
					// Projects whose model is db5 add the file through v2. Others get it through
					// an edit context, under an "Integration Tests" folder filtered on
					// "vgdbtests".
					if (context.GetProjectModel() is db5 db)
					{
						db.v2(newTestFile);
					}
					else
					{
						using (IProjectEditContext projectEditContext = context.CreateEditContext("Adding integration tests"))
						{
							projectEditContext.RootFolder.AddFolder("Integration Tests", ".vgdbtests".TrimStart('.')).AddFileByFullPath(newTestFile);
						}
					}
					// Queried again to confirm the file was really added; prj is then reloaded
					// from the context so later steps see the updated project.
					testFiles = context.GetPropertyValues(".vgdbtests");
					if (testFiles == null || testFiles.Length == 0)
					{
						Dialogs2.s("Failed to add " + newTestFile + " to the project. Please add it manually via Add->Existing Item.");
						return;
					}
					prj = context.Project3;
				}
				testSettingsFile = testFiles[0];
			}
			GDBSessionLaunchOptions launchOptions;
			try
			{
				launchOptions = LaunchOptionsResolver.ResolveLaunchOptions(commandSet, prj, null);
			}
			catch (Exception ex)
			{
				Dialogs2.b(ex);
				return;
			}
			// Recording needs an existing settings file for the resolved project; without one the
			// command stops before launching.
			if (!launchOptions.MainSettingsFile.SettingsFileExists)
			{
				Dialogs2.s("Cannot determine VisualGDB settings file for the startup project");
				return;
			}
			if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			{
				launchOptions.IntegrationTestFileToRecord = testSettingsFile;
			}
			commandSet.h1(launchOptions, false);
		}
	}

	public class ArduinoCommand : BuildTracker
	{
		private readonly Action<ArduinoProject> _Action;

		public ArduinoCommand(IdeCommandSet parent, CommandIds id, Action<ArduinoProject> action)
			: base(parent, BuildTracker.CommandCategory.e, false, id, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
		{
			f = true;
			_Action = action;
		}

		/// <summary>
		/// Accepts only a startup project whose object is a VirtualProjectNode hosting an
		/// ArduinoProject; anything else, including no startup project, throws.
		/// </summary>
		protected ArduinoProject ProvideStartupProject()
		{
			VirtualProjectNode node = (this.b.StartupProject?.Object) as VirtualProjectNode;
			if (node != null && node.HostProject is ArduinoProject result)
			{
				return result;
			}
			throw new Exception("Startup project is not an Arduino project");
		}

		/// <summary>
		/// A missing Arduino project and any failure inside the action are both shown in a dialog.
		/// </summary>
		public override void Execute()
		{
			try
			{
				ArduinoProject project = ProvideStartupProject();
				_Action(project);
			}
			catch (Exception ex)
			{
				Dialogs2.b(ex);
			}
		}
	}
}
