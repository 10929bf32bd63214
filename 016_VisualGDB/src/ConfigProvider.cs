/*
 * Exposes a project's configurations to the Visual Studio shell and runs builds, cleans and debug
 * launches for them. ConfigProvider keeps a lazily built array of ProjectCfg wrappers over the
 * configuration manager's DeviceInfo entries. It drops that array when the manager reports a
 * change and relays the change to its advised sinks. Each ProjectCfg lazily creates one
 * BuildableCfg, which saves documents, lets build status callbacks veto, then starts a BuildJob
 * and records it as the provider's active build. BuildJob builds on a worker thread, marshals
 * queued output to the dispatcher thread for the output pane and task list, and reports completion
 * through its Failed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using VisualGDB.Builder;

/// <summary>
/// Implements the shell's configuration provider interfaces for one ProjectNode. Build state shared
/// by all its configurations lives in activeBuild, so while one build or clean is running, no other
/// configuration of this provider can start one.
/// </summary>
[ComVisible(true)]
internal class ConfigProvider : IVsCfgProvider2, IVsCfgProvider, IVsProjectCfgProvider, IVsExtensibleObject
{
	/// <summary>
	/// Filled by GetProjectCfgs and reset to null by OnConfigurationsChanged, so the next query
	/// wraps the manager's current list. Wrappers are recreated after a change, so earlier
	/// ProjectCfg instances and their BuildableCfg objects are not reused.
	/// </summary>
	private ProjectCfg[] cfgs;
	/// <summary>
	/// Last job started by any BuildableCfg of this provider. Nothing here resets it to null, so
	/// callers use IsFinished rather than a null check to decide whether a build is running.
	/// </summary>
	private BuildJob activeBuild;
	/// <summary>
	/// May be null; ProjectCfg.UpdatePages reads PageSource through a null-conditional.
	/// </summary>
	private IProviderOwner owner;
	/// <summary>
	/// Sinks registered through AdviseCfgProviderEvents and notified by OnConfigurationsChanged.
	/// </summary>
	private CallbackRegistry<IVsCfgProviderEvents> callbacks = new CallbackRegistry<IVsCfgProviderEvents>();
	private ProjectNode project;

	private ProjectCfg[] GetProjectCfgs()
	{
		// Creates one ProjectCfg per manager configuration, in the manager's order, and returns
		// the same array until a change event clears it.
		if (cfgs == null)
			cfgs = project.BusinessObject.GetConfigurationManager().Configurations.Select(source => new ProjectCfg(this, source)).ToArray();
		return cfgs;
	}

	/// <summary>
	/// Throws if the project has no configuration manager. Change events are subscribed only when
	/// the manager also implements IStatusNotifier; otherwise the cached list is never
	/// cleared.
	/// </summary>
	public ConfigProvider(ProjectNode project, IProviderOwner owner)
	{
		this.project = project;
		this.owner = owner;
		// The manager is only checked here; every other member fetches it again from
		// BusinessObject instead of keeping this reference.
		ConfigurationSet manager = this.project.BusinessObject.GetConfigurationManager();
		if (manager == null)
			throw new Exception("No configuration manager found for " + project);

		IStatusNotifier notifier = manager as IStatusNotifier;
		if (notifier != null)
			notifier.StatusChanged += OnConfigurationsChanged;
	}

	/// <summary>
	/// COM-style array fill: copies at most count items, so a caller can pass count 0 and a null
	/// output to learn the size first. Whenever actualCount is given, it receives the full source
	/// length, not the number copied: 5 sources with count 2 copy two items and report 5. The
	/// TSource : TOutput constraint lets a ProjectCfg[] fill an IVsCfg[] directly.
	/// </summary>
	private static int CopyToOutput<TSource, TOutput>(TSource[] source, uint count, TOutput[] output, uint[] actualCount) where TSource : TOutput
	{
		if (output != null)
		{
			for (int i = 0; i < Math.Min((int)count, source.Length); i++)
				output[i] = source[i];
		}
		if (actualCount != null)
			actualCount[0] = (uint)source.Length;
		return VSConstants.S_OK;
	}

	public int GetCfgs(uint celt, IVsCfg[] cfgArray, uint[] pcActual, uint[] prgfFlags)
	{
		// No per-configuration flags are reported; the slot is cleared to 0.
		if (prgfFlags != null)
			prgfFlags[0] = 0;
		return CopyToOutput(GetProjectCfgs(), celt, cfgArray, pcActual);
	}

	public int GetCfgNames(uint celt, string[] rgbstr, uint[] pcActual)
	{
		// Names are deduplicated, so Debug|ARM, Debug|x86 and Release|ARM yield two names: Debug
		// and Release.
		return CopyToOutput(GetProjectCfgs().Select(c => c.Source.ImplicitConfigurationName).Distinct().ToArray(), celt, rgbstr, pcActual);
	}

	public int GetPlatformNames(uint celt, string[] rgbstr, uint[] pcActual)
	{
		// Same deduplication as GetCfgNames, applied to platform names.
		return CopyToOutput(GetProjectCfgs().Select(c => c.Source.ImplicitPlatformName).Distinct().ToArray(), celt, rgbstr, pcActual);
	}

	public int GetCfgOfName(string pszCfgName, string pszPlatformName, out IVsCfg ppCfg)
	{
		// Both parts must match exactly with case-sensitive string equality, and the first match
		// wins. If nothing matches, ppCfg is null and the result is E_FAIL.
		ppCfg = GetProjectCfgs().FirstOrDefault(c => c.Source.ImplicitPlatformName == pszPlatformName && c.Source.ImplicitConfigurationName == pszCfgName);
		if (ppCfg == null)
			return VSConstants.E_FAIL;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Supported only when the configuration manager is an IEditableConfigurationManager; otherwise
	/// E_FAIL. fPrivate is ignored.
	/// </summary>
	public int AddCfgsOfCfgName(string pszCfgName, string pszCloneCfgName, int fPrivate)
	{
		// The cache is not touched here; cfgs is only refreshed if the manager afterwards raises
		// StatusChanged through IStatusNotifier.
		IEditableConfigurationManager writer = project.BusinessObject.GetConfigurationManager() as IEditableConfigurationManager;
		if (writer != null)
		{
			writer.AddConfiguration(pszCfgName, pszCloneCfgName);
			return VSConstants.S_OK;
		}
		return VSConstants.E_FAIL;
	}

	public int DeleteCfgsOfCfgName(string pszCfgName)
	{
		// Same rule as adding: only an IEditableConfigurationManager can delete, otherwise E_FAIL.
		IEditableConfigurationManager writer = project.BusinessObject.GetConfigurationManager() as IEditableConfigurationManager;
		if (writer != null)
		{
			writer.RemoveConfiguration(pszCfgName);
			return VSConstants.S_OK;
		}
		return VSConstants.E_FAIL;
	}

	/// <summary>
	/// Renames and the platform edits below throw rather than return an HRESULT;
	/// GetCfgProviderProperty reports all three as unsupported.
	/// </summary>
	public int RenameCfgsOfCfgName(string pszOldName, string pszNewName)
	{
		throw new NotSupportedException();
	}

	public int AddCfgsOfPlatformName(string pszPlatformName, string pszClonePlatformName)
	{
		throw new NotSupportedException();
	}

	public int DeleteCfgsOfPlatformName(string pszPlatformName)
	{
		throw new NotSupportedException();
	}

	public int GetSupportedPlatformNames(uint celt, string[] rgbstr, uint[] pcActual)
	{
		// The supported platforms are exactly those already present among the configurations.
		return GetPlatformNames(celt, rgbstr, pcActual);
	}

	public int GetCfgProviderProperty(int propid, out object value)
	{
		// The default of false covers every property id not handled below, and S_OK is returned
		// for all ids.
		value = false;
		switch ((__VSCFGPROPID)propid)
		{
			case __VSCFGPROPID.VSCFGPROPID_SupportsCfgAdd:
				// Add and delete are advertised only when the manager is an IEditableConfigurationManager,
				// matching AddCfgsOfCfgName and DeleteCfgsOfCfgName.
				value = project.BusinessObject.GetConfigurationManager() is IEditableConfigurationManager;
				break;
			case __VSCFGPROPID.VSCFGPROPID_SupportsCfgDelete:
				value = project.BusinessObject.GetConfigurationManager() is IEditableConfigurationManager;
				break;
			case __VSCFGPROPID.VSCFGPROPID_SupportsCfgRename:
				value = false;
				break;
			case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformAdd:
				value = false;
				break;
			case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformDelete:
				value = false;
				break;
		}
		return VSConstants.S_OK;
	}

	public int AdviseCfgProviderEvents(IVsCfgProviderEvents pCPE, out uint pdwCookie)
	{
		return callbacks.Advise(pCPE, out pdwCookie);
	}

	public int UnadviseCfgProviderEvents(uint dwCookie)
	{
		return callbacks.Unadvise(dwCookie);
	}

	/// <summary>
	/// Clears the cache before notifying, so a sink that queries back gets wrappers for the new
	/// list. e.Message carries the configuration or platform name passed to the sink. Event kinds
	/// other than the four below only clear the cache. An exception from any sink leaves the loop
	/// silently, so later sinks are not notified.
	/// </summary>
	private void OnConfigurationsChanged(object sender, SourceEventArgs e)
	{
		cfgs = null;
		try
		{
			// Callbacks returns a snapshot array, so a sink may unadvise during this loop without
			// disturbing it.
			foreach (IVsCfgProviderEvents sink in callbacks.Callbacks)
			{
				switch (e.Source)
				{
					case EventOwner.Added:
						sink.OnCfgNameAdded(e.Message);
						break;
					case EventOwner.Removed:
						sink.OnCfgNameDeleted(e.Message);
						break;
					case EventOwner.PlatformAdded:
						sink.OnPlatformNameAdded(e.Message);
						break;
					case EventOwner.PlatformRemoved:
						sink.OnPlatformNameDeleted(e.Message);
						break;
				}
			}
		}
		catch
		{
		}
	}

	public int OpenProjectCfg(string szProjectCfgCanonicalName, out IVsProjectCfg ppIVsProjectCfg)
	{
		throw new UnimplementedException();
	}

	public int get_UsesIndependentConfigurations(out int pfUsesIndependentConfigurations)
	{
		throw new UnimplementedException();
	}

	public int GetAutomationObject(string pszPropName, out object ppDisp)
	{
		throw new UnimplementedException();
	}

	/// <summary>
	/// Runs one build, rebuild or clean. It captures Dispatcher.CurrentDispatcher, so it must be
	/// constructed on the thread that is to receive output and completion. StartJob then starts the
	/// worker. The job is the runner's log sink: lines arrive in OutputBuildMessage on the worker
	/// thread and are drained on the dispatcher thread.
	/// </summary>
	private class BuildJob : IFormattedBuildLogLineSink
	{
		private BuildRunner runner;
		private DeviceInfo source;
		private VirtualProjectBuildType buildType;
		private Thread workerThread;
		/// <summary>
		/// Handed to the runner both when the output handle is created and when the build runs.
		/// StopBuild sets it to ask for cancellation, and nothing in this class resets it.
		/// </summary>
		private ManualResetEvent cancelEvent = new ManualResetEvent(false);
		/// <summary>
		/// Written by the worker before it posts OnWorkerFinished, and read on the dispatcher
		/// thread. Null means the build ended without an exception.
		/// </summary>
		private Exception error;
		private readonly Dispatcher dispatcher;
		private DispatcherTimer tickTimer;
		private IVsOutputWindowPane pane;
		private IVsOutputWindowPane2 pane2;
		private readonly string projectName;
		private readonly ActionRunnerBase buildHandle;
		/// <summary>
		/// Set to 1 when the worker finishes while a drain is in progress. The outermost drain
		/// clears it atomically and then raises Failed, so completion is reported after the
		/// messages that came before it.
		/// </summary>
		private int completionPending;
		/// <summary>
		/// Guarded by its own lock: filled on the worker thread and drained on the dispatcher
		/// thread.
		/// </summary>
		private readonly Queue<QueuedMessage> queue = new Queue<QueuedMessage>();
		private readonly EntryBase parameters;
		/// <summary>
		/// Nonzero while ReportQueuedMessages runs. A nested call returns at once and leaves the
		/// queue to the outer loop.
		/// </summary>
		private int reportingDepth;
		private ProjectNode project;

		public event Action<Exception> Failed;
		public event ThreadStart Tick;

		public BuildJob(BuildRunner runner, DeviceInfo source, VirtualProjectBuildType buildType, IVsOutputWindowPane pane, ProjectNode project, EntryBase parameters)
		{
			dispatcher = Dispatcher.CurrentDispatcher ?? throw new Exception("Dispatcher is not available");
			this.parameters = parameters;
			this.pane = pane;
			projectName = project.GetCurrentProjectName();
			this.project = project;
			this.runner = runner;
			this.source = source;
			this.buildType = buildType;
			// The job passes itself as the runner's log sink, together with the shared cancel
			// event.
			buildHandle = runner.CreateBuildOutput(this, buildType, cancelEvent, null);
			// The pane must also implement IVsOutputWindowPane2; otherwise this cast throws
			// InvalidCastException during construction.
			pane2 = (IVsOutputWindowPane2)pane;
			// Fires every 500 ms on the captured dispatcher and only forwards to the Tick event.
			tickTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal, OnTimerTick, dispatcher);
			// The thread is created but not started. An unstarted thread is not alive, so
			// IsFinished is true until StartJob runs.
			workerThread = new Thread(RunBuild);
		}

		public bool IsFinished
		{
			// True both before StartJob and after the worker exits. Completion handling may still
			// be queued on the dispatcher when this becomes true.
			get { return !workerThread.IsAlive; }
		}

		public void StopBuild(bool wait)
		{
			// Only signals cancellation; the runner has to observe cancelEvent. With wait set, the
			// caller pumps messages between 100 ms joins until the worker exits, instead of
			// blocking outright.
			cancelEvent.Set();
			if (wait)
			{
				while (!workerThread.Join(100))
					System.Windows.Forms.Application.DoEvents();
			}
		}

		internal void StartJob()
		{
			// Old error tasks are removed before the worker can queue new messages.
			project.ClearErrorTasks();
			tickTimer.Start();
			workerThread.Start();
		}

		private void RunBuild()
		{
			try
			{
				Mutex mutex = runner.GetBuildMutex();
				// If the runner supplies a mutex, the worker must own it before building. After
				// 500 ms it posts a waiting notice to the pane, then waits with no timeout. A null
				// mutex skips this step.
				if (mutex != null && !mutex.WaitOne(500))
				{
					AppHost.Invoke(new Action(ReportWaiting));
					mutex.WaitOne();
				}
				try
				{
					runner.WaitForCodeModelThenBuild(buildType, source, buildHandle, cancelEvent, parameters);
				}
				finally
				{
					// Released on the same worker thread that acquired it, as a Mutex requires,
					// even when the build throws.
					mutex?.ReleaseMutex();
				}
			}
			catch (Exception ex)
			{
				// Cancellation and build failures both end up here; the Failed handler treats
				// OperationCanceledException separately.
				error = ex;
			}
			finally
			{
				// Posted in finally, so completion reaches the dispatcher whether the build
				// succeeded, failed or threw before building.
				dispatcher.BeginInvoke(new ThreadStart(OnWorkerFinished));
			}
		}

		/// <summary>
		/// Queues the formatted text with its parsed message and posts one drain for each line. A
		/// drain that finds the queue already emptied by an earlier drain does nothing.
		/// </summary>
		public void OutputBuildMessage(string line, string formattedText, BuildMessage message = default(BuildMessage))
		{
			lock (queue)
			{
				queue.Enqueue(new QueuedMessage { text = formattedText, info = message });
			}
			dispatcher.BeginInvoke(new ThreadStart(ReportQueuedMessages));
		}

		/// <summary>
		/// Runs on the dispatcher thread and takes one message per lock, so the worker can keep
		/// enqueuing while pane calls run. A message that fails is logged and skipped. If any task
		/// item was produced, the task list is flushed once at the end.
		/// </summary>
		private void ReportQueuedMessages()
		{
			if (reportingDepth != 0)
				return;

			Diagnostics2.Log.Info("ReportQueuedMessages()");
			try
			{
				reportingDepth++;
				int reported = 0;
				while (true)
				{
					QueuedMessage message;
					int count;
					lock (queue)
					{
						count = queue.Count;
						if (count < 1)
							break;
						message = queue.Dequeue();
					}

					Diagnostics2.Log.Info(string.Format("ReportQueuedMessages() - {0} queued messages", count));
					try
					{
						VSTASKPRIORITY priority;
						ParsedBuildMessageType type = message.info.Type;
						// Location validity decides, not type alone. An error or warning without a
						// valid location is written as plain text and does not count toward
						// reported.
						if (type == ParsedBuildMessageType.Error && message.info.Location.IsValid)
							priority = VSTASKPRIORITY.TP_HIGH;
						else if (type == ParsedBuildMessageType.Warning && message.info.Location.IsValid)
							priority = VSTASKPRIORITY.TP_NORMAL;
						else
						{
							pane.OutputString(message.text + "\r\n");
							continue;
						}

						Diagnostics2.Log.Info(string.Format("ReportQueuedMessages() - reporting: {0}:{1} - {2} ({3})", message.info.Location.Document.FullPath, message.info.Location.Position, message.info.Message, projectName));
						// With the remote-file setting on, the project first tries to add its own
						// error task; if that succeeds, the pane gets only plain text. Otherwise
						// the pane creates the task item itself, using the file, line and column
						// from the location.
						if (AppHost.ActionRunner.Settings.Common.GUI.SpecialErrorReportingForRemoteFiles && project.AddErrorTask(message.info, priority))
							pane.OutputString(message.text + "\r\n");
						else
						{
							LogSource location = message.info.Location;
							pane2.OutputTaskItemStringEx2(message.text + "\r\n", priority, (VSTASKCATEGORY)10, null, -1, location.Document.FullPath, (uint)location.Position.Line, (uint)location.Position.CharOffset, projectName, message.info.Message, "");
						}
						reported++;
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "OutputTaskItemStringEx2() failed");
					}
				}

				if (reported > 0)
				{
					Diagnostics2.Log.Info("FlushToTaskList()");
					pane.FlushToTaskList();
					Diagnostics2.Log.Info("FlushToTaskList() - done");
				}
			}
			finally
			{
				reportingDepth--;
				// This finally runs only in the outermost drain, because nested calls return
				// before the try. Exchange reads and clears the pending flag in one step, so a
				// deferred completion raises Failed once.
				if (Interlocked.Exchange(ref completionPending, 0) != 0)
					Failed?.Invoke(error);
			}

			int remaining;
			lock (queue)
			{
				remaining = queue.Count;
			}
			if (remaining > 0)
				Diagnostics2.Log.Info(string.Format("Exiting ReportQueuedMessages() with {0} messages already queued up", remaining));
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			Tick?.Invoke();
		}

		private void ReportWaiting()
		{
			pane.OutputStringThreadSafe("Waiting for the project configuration to complete...\r\n");
		}

		/// <summary>
		/// If a drain is in progress on this thread, completion is deferred through
		/// completionPending so that Failed follows the drained messages. Otherwise Failed fires
		/// now with error, which is null on success. Handler exceptions are swallowed so that the
		/// build handle is still finalised.
		/// </summary>
		private void OnWorkerFinished()
		{
			try
			{
				tickTimer.Stop();
				if (reportingDepth > 0)
					completionPending = 1;
				else
					Failed?.Invoke(error);
			}
			catch
			{
			}

			try
			{
				// Success is passed as error == null, then the handle is disposed. Failures in
				// either step are swallowed.
				buildHandle?.SetBuildType(buildType, error == null);
				((IDisposable)buildHandle)?.Dispose();
			}
			catch
			{
			}
		}

		private struct QueuedMessage
		{
			public string text;
			public BuildMessage info;
		}
	}

	/// <summary>
	/// Wraps one DeviceInfo. The display name joins configuration and platform with a bar, so Debug
	/// and ARM give Debug|ARM; GetCfgOfName matches the same two parts.
	/// </summary>
	public class BaseCfg : IVsCfg
	{
		public readonly DeviceInfo Source;

		public BaseCfg(DeviceInfo source)
		{
			Source = source;
		}

		public int get_DisplayName(out string pbstrDisplayName)
		{
			pbstrDisplayName = Source.ImplicitConfigurationName + "|" + Source.ImplicitPlatformName;
			return VSConstants.S_OK;
		}

		public int get_IsDebugOnly(out int pfIsDebugOnly)
		{
			// IsDebug is a nullable flag. true means debug-only and false means release-only; null
			// makes both getters return 0.
			pfIsDebugOnly = Source.IsDebug == true ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int get_IsReleaseOnly(out int pfIsReleaseOnly)
		{
			pfIsReleaseOnly = Source.IsDebug == false ? 1 : 0;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Only the configuration part, without the platform.
		/// </summary>
		public override string ToString()
		{
			return Source.ImplicitConfigurationName;
		}
	}

	/// <summary>
	/// The per-configuration object handed to the shell. It also serves property pages from the
	/// owner's current page source and starts debug sessions through the project's business object.
	/// </summary>
	public class ProjectCfg : BaseCfg, IVsProjectCfg, IVsCfg, Microsoft.VisualStudio.OLE.Interop.ISpecifyPropertyPages, IManagedPropertyHost, IVsDebuggableProjectCfg
	{
		/// <summary>
		/// BuildableCfg reaches the project and the shared activeBuild through this field.
		/// </summary>
		public readonly ConfigProvider provider;
		/// <summary>
		/// Created on the first get_BuildableProjectCfg call and reused afterwards.
		/// </summary>
		private BuildableCfg buildableCfg;
		/// <summary>
		/// Cached together with the page source they came from, and reloaded when the owner's
		/// PageSource changes.
		/// </summary>
		private PropertyPageEntry[] pages;
		private BrowseNode pageSource;

		public ProjectCfg(ConfigProvider provider, DeviceInfo source) : base(source)
		{
			this.provider = provider;
		}

		public int EnumOutputs(out IVsEnumOutputs ppIVsEnumOutputs)
		{
			ppIVsEnumOutputs = null;
			return VSConstants.E_NOTIMPL;
		}

		public int OpenOutput(string szOutputCanonicalName, out IVsOutput ppIVsOutput)
		{
			ppIVsOutput = null;
			return VSConstants.E_NOTIMPL;
		}

		public int get_ProjectCfgProvider(out IVsProjectCfgProvider ppIVsProjectCfgProvider)
		{
			ppIVsProjectCfgProvider = provider;
			return VSConstants.S_OK;
		}

		public int get_BuildableProjectCfg(out IVsBuildableProjectCfg ppIVsBuildableProjectCfg)
		{
			if (buildableCfg == null)
				buildableCfg = new BuildableCfg(this);
			ppIVsBuildableProjectCfg = buildableCfg;
			return VSConstants.S_OK;
		}

		public int get_CanonicalName(out string pbstrCanonicalName)
		{
			// Canonical and display names are identical.
			return get_DisplayName(out pbstrCanonicalName);
		}

		public int get_Platform(out Guid pguidPlatform)
		{
			pguidPlatform = Guid.Empty;
			return VSConstants.S_OK;
		}

		public int get_IsPackaged(out int pfIsPackaged)
		{
			pfIsPackaged = 0;
			return VSConstants.S_OK;
		}

		public int get_IsSpecifyingOutputSupported(out int pfIsSpecifyingOutputSupported)
		{
			pfIsSpecifyingOutputSupported = 1;
			return VSConstants.S_OK;
		}

		public int get_TargetCodePage(out uint puiTargetCodePage)
		{
			puiTargetCodePage = (uint)Encoding.Default.CodePage;
			return VSConstants.S_OK;
		}

		public int get_UpdateSequenceNumber(Microsoft.VisualStudio.OLE.Interop.ULARGE_INTEGER[] puliUSN)
		{
			// Writes a zero sequence number; puliUSN must have at least one element.
			puliUSN[0] = default(Microsoft.VisualStudio.OLE.Interop.ULARGE_INTEGER);
			return VSConstants.S_OK;
		}

		public int get_RootURL(out string pbstrRootURL)
		{
			pbstrRootURL = null;
			return VSConstants.S_OK;
		}

		public IServiceProvider ServiceProvider
		{
			get
			{
				IServiceProvider serviceProvider;
				// The project's site is queried on every access; nothing is cached.
				provider.project.GetSite(out serviceProvider);
				return serviceProvider;
			}
		}

		/// <summary>
		/// Maps a requested page type to its page instance. Returns null when no pages are loaded
		/// or when no page has exactly that type.
		/// </summary>
		public object GetService(Type type)
		{
			UpdatePages();
			PropertyPageEntry[] currentPages = pages;
			if (currentPages == null)
				return null;
			return currentPages.FirstOrDefault(p => p.PageType == type)?.Page;
		}

		/// <summary>
		/// Reloads only when no pages are cached or the owner's page source is a different object.
		/// A null source keeps the previous pages and pageSource, so a later non-null source
		/// triggers a reload.
		/// </summary>
		private void UpdatePages()
		{
			BrowseNode source = provider.owner?.PageSource;
			if (pages == null || source != pageSource)
			{
				if (source != null)
				{
					pages = source.GetPages();
					pageSource = source;
				}
			}
		}

		public void GetPages(Microsoft.VisualStudio.OLE.Interop.CAUUID[] pPages)
		{
			UpdatePages();
			// pPages is left untouched when there are no pages.
			if ((pages?.Length ?? 0) > 0)
				pPages[0] = Microsoft.VisualStudio.Shell.PackageUtilities.CreateCAUUIDFromGuidArray(pages.Select(p => p.PageType.GUID).ToArray());
		}

		/// <summary>
		/// Only the NoDebug bit of grfLaunch is examined. Returns E_FAIL when the business object
		/// is not a DebugLaunchProvider.
		/// </summary>
		public int DebugLaunch(uint grfLaunch)
		{
			__VSDBGLAUNCHFLAGS flags = (__VSDBGLAUNCHFLAGS)grfLaunch;
			DebugLaunchProvider launcher = provider.project.BusinessObject as DebugLaunchProvider;
			if (launcher == null)
				return VSConstants.E_FAIL;

			if ((flags & __VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug) == __VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug)
				launcher.StartDebugSession(Source, true);
			else
				launcher.StartDebugSession(Source, false);
			return VSConstants.S_OK;
		}

		public int QueryDebugLaunch(uint grfLaunch, out int pfCanLaunch)
		{
			// Uses the same type check as DebugLaunch; grfLaunch plays no part in the answer.
			pfCanLaunch = ((provider.project.BusinessObject as DebugLaunchProvider)?.IsConfigurationSupported(Source) ?? false) ? 1 : 0;
			return VSConstants.S_OK;
		}

		public void NotifyUpdate()
		{
			// Makes this configuration the project's active one.
			provider.project.BusinessObject.SetActiveConfiguration(Source);
		}
	}

	/// <summary>
	/// Build, clean and up-to-date entry points for one ProjectCfg. The busy checks and Stop go
	/// through the provider's activeBuild, so a job started from any configuration of the provider
	/// blocks new builds and cleans in all of them.
	/// </summary>
	private class BuildableCfg : IVsBuildableProjectCfg
	{
		private ProjectCfg cfg;
		/// <summary>
		/// Sinks that receive BuildBegin, Tick and BuildEnd for jobs started here.
		/// </summary>
		private CallbackRegistry<IVsBuildStatusCallback> callbacks = new CallbackRegistry<IVsBuildStatusCallback>();

		public BuildableCfg(ProjectCfg cfg)
		{
			this.cfg = cfg;
		}

		public int get_ProjectCfg(out IVsProjectCfg ppIVsProjectCfg)
		{
			ppIVsProjectCfg = cfg;
			return VSConstants.S_OK;
		}

		public int AdviseBuildStatusCallback(IVsBuildStatusCallback pIVsBuildStatusCallback, out uint pdwCookie)
		{
			return callbacks.Advise(pIVsBuildStatusCallback, out pdwCookie);
		}

		public int UnadviseBuildStatusCallback(uint dwCookie)
		{
			return callbacks.Unadvise(dwCookie);
		}

		private BuildRunner Runner
		{
			// Read again on each use; the start and query methods treat null as unsupported.
			get { return cfg.provider.project.BusinessObject; }
		}

		/// <summary>
		/// Order matters: documents are saved first, then each callback may veto through
		/// BuildBegin. A veto throws OperationCanceledException out of StartBuild or StartClean
		/// before any job exists.
		/// </summary>
		private void BeginBuild(BuildRunner runner, VirtualProjectBuildType buildType, IVsOutputWindowPane pane)
		{
			cfg.provider.project.documentTracker.SaveAllDocuments();
			int continueBuild = 1;
			foreach (IVsBuildStatusCallback callback in callbacks.Callbacks)
			{
				callback.BuildBegin(ref continueBuild);
				if (continueBuild == 0)
					throw new OperationCanceledException();
			}

			// Takes the project's pending build request, the one PeekBuildRequest reports, and
			// passes it to the job as its parameters.
			BuildJob job = new BuildJob(runner, cfg.Source, buildType, pane, cfg.provider.project, cfg.provider.project.ExchangeBuildRequest());
			// Runs on the dispatcher thread, with null on success. Cancellation is not reported. A
			// ReviewPresetsException offers to open the presets page, and other exceptions are
			// reported. Every callback then receives BuildEnd: 1 for success, 0 for any exception,
			// cancellation included.
			job.Failed += error =>
			{
				if (error != null && !(error is OperationCanceledException))
				{
					AppHost.Invoke(new Action(() => pane.OutputStringThreadSafe(error.Message + "\r\n")));
					if (error is ReviewPresetsException)
					{
						if (ErrorReporter.AskYesNo(error.Message + ".\r\nWould you like to review and configure the CMake presets for the current project?"))
							(cfg.provider.project.BusinessObject as PresetsService).ShowProjectPropertiesPage(null, true);
					}
					else
						ErrorReporter.ReportException(error);
				}

				foreach (IVsBuildStatusCallback callback in callbacks.Callbacks)
					callback.BuildEnd(error == null ? 1 : 0);
			};
			// On each 500 ms tick, every callback may ask to stop. A 0 requests cancellation
			// without waiting, and the remaining callbacks are still ticked.
			job.Tick += () =>
			{
				try
				{
					int continueTick = 1;
					foreach (IVsBuildStatusCallback callback in callbacks.Callbacks)
					{
						callback.Tick(ref continueTick);
						if (continueTick == 0)
							job.StopBuild(false);
					}
				}
				catch
				{
				}
			};
			// Becomes the provider-wide job that QueryStatus, Stop and the busy checks consult.
			cfg.provider.activeBuild = job;
			job.StartJob();
		}

		public int StartBuild(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
		{
			BuildRunner runner = Runner;
			// Refused while the previous job's worker is alive; no job yet, or a finished one,
			// lets the build start.
			if (runner == null || cfg.provider.activeBuild?.IsFinished == false)
				return VSConstants.E_FAIL;

			// Bit 1 of dwOptions selects Rebuild over Build: dwOptions 3 has that bit set and
			// rebuilds, while 2 builds.
			BeginBuild(runner, (dwOptions & 1u) != 0 ? VirtualProjectBuildType.Rebuild : VirtualProjectBuildType.Build, pIVsOutputWindowPane);
			return VSConstants.S_OK;
		}

		public int StartClean(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
		{
			BuildRunner runner = Runner;
			if (runner == null || cfg.provider.activeBuild?.IsFinished == false)
				return VSConstants.E_FAIL;

			BeginBuild(runner, VirtualProjectBuildType.Clean, pIVsOutputWindowPane);
			return VSConstants.S_OK;
		}

		public int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
		{
			BuildRunner runner = Runner;
			if (runner == null)
				return VSConstants.E_FAIL;
			// Refused while the pending build request asks for a full rebuild. A successful check consumes
			// the request.
			if (cfg.provider.project.PeekBuildRequest()?.FullRebuildBeforeReturning ?? false)
				return VSConstants.E_FAIL;
			// The first argument is true when no pane is supplied.
			if (!runner.IsUpToDate(pIVsOutputWindowPane == null, cfg.Source))
				return VSConstants.E_FAIL;

			cfg.provider.project.ExchangeBuildRequest();
			return VSConstants.S_OK;
		}

		public int QueryStatus(out int pfBuildDone)
		{
			// Reports done when no job has run yet.
			pfBuildDone = (cfg.provider.activeBuild?.IsFinished ?? true) ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int Stop(int fSync)
		{
			// Stop succeeds when nothing was started. A nonzero fSync waits for the worker to
			// exit.
			BuildJob job = cfg.provider.activeBuild;
			if (job == null)
				return VSConstants.S_OK;
			job.StopBuild(fSync != 0);
			return VSConstants.S_OK;
		}

		public int Wait(uint dwMilliseconds, int fTickWhenMessageQNotEmpty)
		{
			return VSConstants.E_NOTIMPL;
		}

		public int QueryStartBuild(uint dwOptions, int[] pfSupported, int[] pfReady)
		{
			if (pfSupported != null)
				pfSupported[0] = Runner != null ? 1 : 0;
			if (pfReady != null)
				pfReady[0] = (cfg.provider.activeBuild?.IsFinished ?? true) ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int QueryStartClean(uint dwOptions, int[] pfSupported, int[] pfReady)
		{
			if (pfSupported != null)
				pfSupported[0] = Runner != null ? 1 : 0;
			if (pfReady != null)
				pfReady[0] = (cfg.provider.activeBuild?.IsFinished ?? true) ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int QueryStartUpToDateCheck(uint dwOptions, int[] pfSupported, int[] pfReady)
		{
			if (pfSupported != null)
				pfSupported[0] = Runner != null ? 1 : 0;
			// Always ready, because up-to-date checks ignore activeBuild.
			if (pfReady != null)
				pfReady[0] = 1;
			return VSConstants.S_OK;
		}
	}

	/// <summary>
	/// Supplies the page source that ProjectCfg uses for its property pages.
	/// </summary>
	public interface IProviderOwner
	{
		BrowseNode PageSource { get; }
	}
}
