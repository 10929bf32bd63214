/*
 * Exposes a project's build configurations to Visual Studio's configuration, build and debug
 * interfaces. The provider wraps each configuration from the host project's configuration manager
 * in a ProjectConfig, builds that array on first use and caches it until a name-change event
 * clears it; the event is then forwarded to advised sinks. Each ProjectConfig supplies names,
 * property pages and debug launch, and creates a BuildableConfig on demand. Build, rebuild and
 * clean requests start a BackgroundBuildJob, stored as the provider's one active job. That job
 * runs the build on a worker thread and marshals messages, timer ticks and completion back to the
 * dispatcher of the thread that created it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Threading;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.VCProjectEngine;
using Microsoft.VisualStudio.OLE.Interop;

using ZalmeZa.Building;

#pragma warning disable CS0618 // Type or member is obsolete
[ComVisible(true)]
class ConfigProvider : IVsCfgProvider2, IVsCfgProvider, IVsProjectCfgProvider, IVsExtensibleObject
{
	/// <summary>
	/// Host-project node whose HostProject supplies the configuration manager, build, launch and
	/// property-page features used throughout this class.
	/// </summary>
	private VirtualProjectNode projectNode;
	/// <summary>
	/// Cached wrappers from CreateConfigurations, reset to null on every configuration name change,
	/// which also discards each old wrapper's cached build object and property pages.
	/// </summary>
	private ProjectConfig[] configs;
	/// <summary>
	/// Last job started by any configuration of this provider; StartBuild and StartClean refuse to
	/// begin while it is still running.
	/// </summary>
	private BackgroundBuildJob activeJob;
	private IConfigSource configSource;

	/// <summary>
	/// Builds the wrappers on first call and then returns the same array until
	/// ConfigProvider_OnAfterNameChanged clears it.
	/// </summary>
	private ProjectConfig[] CreateConfigurations()
	{
		if (configs == null)
			configs = projectNode.HostProject.GetConfigurationManager().GetConfigurations().Select(a => new ProjectConfig(this, a)).ToArray();
		return configs;
	}

	/// <summary>
	/// Sinks added through AdviseCfgProviderEvents and notified from
	/// ConfigProvider_OnAfterNameChanged.
	/// </summary>
	private EventSinkList<IVsCfgProviderEvents> cfgProviderEvents = new EventSinkList<IVsCfgProviderEvents>();

	public ConfigProvider(VirtualProjectNode node, IConfigSource source)
	{
		projectNode = node;
		configSource = source;

		// Construction fails when the host has no configuration manager; the cache reset is
		// subscribed only when the manager implements IConfigurationEvents.
		var confmgr = projectNode.HostProject.GetConfigurationManager();
		if (confmgr == null)
			throw new Exception("No configuration manager found for " + node?.ToString());

		var events = confmgr as IConfigurationEvents;
		if (events != null)
			events.AddNameChangedHandler(new EventHandler<CfgNameChangedArgs>(ConfigProvider_OnAfterNameChanged));
	}

	#region IVsCfgProvider Members
	/// <summary>
	/// Copies the first min(celt, item count) items when rgpcfg is non-null and writes the full
	/// count to pcActual[0] when supplied. Example: three items with celt 0 copy nothing and report
	/// 3; celt 5 copies all three and reports 3. rgpcfg must hold at least that many elements.
	/// </summary>
	private static int GetCfgsCommon<_Ty, _OutputTy>(_Ty[] _in, uint celt, _OutputTy[] rgpcfg, uint[] pcActual) where _Ty : _OutputTy
	{
		if (rgpcfg != null)
			for (int i = 0; i < Math.Min((int)celt, _in.Length); i++)
				rgpcfg[i] = _in[i];
		if (pcActual != null)
			pcActual[0] = (uint)_in.Length;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// No configuration flags are reported; the list is the cached wrapper array.
	/// </summary>
	public int GetCfgs(uint celt, IVsCfg[] rgpcfg, uint[] pcActual, uint[] pdwCfgFlags)
	{
		if (pdwCfgFlags != null)
			pdwCfgFlags[0] = 0;

		return GetCfgsCommon<ProjectConfig, IVsCfg>(CreateConfigurations(), celt, rgpcfg, pcActual);
	}
	#endregion
	#region IVsCfgProvider Members
	public int GetCfgNames(uint celt, string[] rgszNames, uint[] pcActual)
	{
		// Names are deduplicated: Debug|ARM, Debug|x86 and Release|ARM give Debug and Release;
		// GetPlatformNames gives ARM and x86 the same way.
		return GetCfgsCommon(CreateConfigurations().Select(a => a.Config.GetName()).Distinct().ToArray(), celt, rgszNames, pcActual);
	}

	public int GetPlatformNames(uint celt, string[] rgszNames, uint[] pcActual)
	{
		return GetCfgsCommon(CreateConfigurations().Select(a => a.Config.GetPlatform()).Distinct().ToArray(), celt, rgszNames, pcActual);
	}

	public int GetCfgOfName(string pszCfgName, string pszPlatformName, out IVsCfg pCfg)
	{
		// Both name and platform must match exactly with ordinal string equality; with no match
		// pCfg is null and E_FAIL is returned.
		pCfg = CreateConfigurations().FirstOrDefault(a => a.Config.GetPlatform() == pszPlatformName && a.Config.GetName() == pszCfgName);
		if (pCfg == null)
			return VSConstants.E_FAIL;

		return VSConstants.S_OK;
	}

	public int AddCfgsOfCfgName(string pszCfgName, string pszCloneCfgName, int fPrivate)
	{
		// Returns E_FAIL when the manager cannot be edited; the cached list changes only if the
		// manager raises a name-change event.
		var editableManager = projectNode.HostProject.GetConfigurationManager() as IEditableConfigurationManager;
		if (editableManager != null)
		{
			editableManager.CloneConfiguration(pszCfgName, pszCloneCfgName);
			return VSConstants.S_OK;
		}
		return VSConstants.E_FAIL;
	}

	public int DeleteCfgsOfCfgName(string pszCfgName)
	{
		// Same editable-manager requirement as AddCfgsOfCfgName.
		var editableManager = projectNode.HostProject.GetConfigurationManager() as IEditableConfigurationManager;
		if (editableManager != null)
		{
			editableManager.RemoveConfiguration(pszCfgName);
			return VSConstants.S_OK;
		}
		return VSConstants.E_FAIL;
	}

	public int RenameCfgsOfCfgName(string pszOldName, string pszNewName)
	{
		throw new NotSupportedException();
	}

	public int AddCfgsOfPlatformName(string pszPlatName, string pszClonePlatName)
	{
		throw new NotSupportedException();
	}

	public int DeleteCfgsOfPlatformName(string pszPlatName)
	{
		throw new NotSupportedException();
	}

	public int GetSupportedPlatformNames(uint celt, string[] rgbstrPlatformNames, uint[] pcPlatformNames)
	{
		// The supported platform list is the same as the existing platform names.
		return GetPlatformNames(celt, rgbstrPlatformNames, pcPlatformNames);
	}

	#endregion

	#region IVsCfgProvider Members
	public int GetCfgProviderProperty(int propid, out object var)
	{
		// Because var starts false, unrecognized property ids also get false with S_OK.
		var = false;

		switch ((__VSCFGPROPID)propid)
		{
			case __VSCFGPROPID.VSCFGPROPID_IntrinsicExtenderCATID:
				var = false;
				break;
			case __VSCFGPROPID.VSCFGPROPID_SupportsPrivateCfgs:
				var = false;
				break;
			case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformDelete:
				var = false;
				break;
			case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformAdd:
				// Platform add and configuration rename are reported as unsupported, since
				// AddCfgsOfPlatformName and RenameCfgsOfCfgName throw
				// NotSupportedException.
				var = false;
				break;
			case __VSCFGPROPID.VSCFGPROPID_SupportsCfgRename:
				var = false;
				break;
		}
		return VSConstants.S_OK;
	}

	public int AdviseCfgProviderEvents(IVsCfgProviderEvents pCPE, out uint pdwCookie)
	{
		return cfgProviderEvents.Advise(pCPE, out pdwCookie);
	}

	public int UnadviseCfgProviderEvents(uint dwCookie)
	{
		return cfgProviderEvents.Unadvise(dwCookie);
	}
	#endregion

	private void ConfigProvider_OnAfterNameChanged(object sender, CfgNameChangedArgs e)
	{
		// The cache is cleared before sinks are notified, so a sink that queries back sees the new
		// configuration set.
		configs = null;
		try
		{
			foreach (var c in cfgProviderEvents.Sinks)
			{
				switch (e.Kind)
				{
					case CfgNameChangeKind.CfgNameAdded:
						c.OnCfgNameAdded(e.Name);
						break;
					case CfgNameChangeKind.CfgNameDeleted:
						c.OnCfgNameDeleted(e.Name);
						break;
					case CfgNameChangeKind.PlatformNameAdded:
						c.OnPlatformNameAdded(e.Name);
						break;
					case CfgNameChangeKind.PlatformNameDeleted:
						c.OnPlatformNameDeleted(e.Name);
						break;
				}
			}
		}
		catch (Exception)
		{
		}
	}

	#region IVsProjectCfgProvider Members
	public int OpenProjectCfg(string szProjectCfgCanonicalName, out IVsProjectCfg ppIVsProjectCfg)
	{
		throw new UnsupportedOperationException();
	}
	#endregion

	#region IVsExtensibleObject Members
	public int get_UsesIndependentConfigurations(out int fIndependent)
	{
		throw new UnsupportedOperationException();
	}

	public int GetAutomationObject(string name, out object obj)
	{
		throw new UnsupportedOperationException();
	}

	#endregion

	/// <summary>
	/// Runs one build on a dedicated thread. Output lines are queued and drained on the dispatcher,
	/// a 500 ms timer raises Tick for cancellation polling, and Completed is raised once on the
	/// dispatcher with the stored error or null.
	/// </summary>
	private class BackgroundBuildJob : VisualGDB.Builder.IFormattedBuildLogLineSink
	{
		private IBuildableProject buildable;
		private IBuildConfiguration configuration;
		private VirtualProjectBuildType buildType;
		private Thread thread;
		private Exception error;
		private readonly Dispatcher dispatcher;
		private DispatcherTimer timer;
		private IVsOutputWindowPane pane;
		private readonly string projectName;
		private readonly VirtualProjectNode node;
		private readonly BuildOptions options;
		/// <summary>
		/// Set to 1 when the build thread finishes while a drain is in progress; that drain then
		/// raises Completed.
		/// </summary>
		private int completionPending;
		private readonly BuildRequest request;
		/// <summary>
		/// Nesting level of ReportQueuedMessages on the dispatcher thread; nonzero means a drain is
		/// already running.
		/// </summary>
		private int reportDepth;
		/// <summary>
		/// Set by Cancel and passed to both the build options and RunBuild.
		/// </summary>
		private ManualResetEvent cancelEvent = new ManualResetEvent(false);
		private readonly Queue<QueuedMessage> messageQueue = new Queue<QueuedMessage>();

		public event Action<Exception> Completed;
		public event ThreadStart Tick;

		public BackgroundBuildJob(IBuildableProject project, IBuildConfiguration config, VirtualProjectBuildType type, IVsOutputWindowPane outputPane, VirtualProjectNode projectNode, BuildRequest buildRequest)
		{
			// Captures the constructing thread's dispatcher; queue drains, the timer and
			// completion all run there, so the job must be constructed on the thread meant to
			// receive them.
			dispatcher = Dispatcher.CurrentDispatcher ?? throw new Exception("Dispatcher is not available");
			request = buildRequest;
			pane = outputPane;
			projectName = projectNode.GetDisplayName();
			node = projectNode;
			buildable = project;
			configuration = config;
			buildType = type;
			// Passes this job as the sink argument when creating the options, together with the
			// cancel event.
			options = project.CreateBuildOptions(this, type, cancelEvent, null);

			// Raises Tick every 500 ms on the captured dispatcher until stopped in
			// OnBuildThreadFinished.
			timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal, OnTimerTick, dispatcher);
			thread = new Thread(BuildThreadProc);
		}

		public bool IsFinished
		{
			// Also true before Start, since the thread is not yet alive.
			get { return !thread.IsAlive; }
		}

		/// <summary>
		/// With wait set, joins in 100 ms slices and pumps window messages between them, so the
		/// calling thread keeps processing messages while the build stops.
		/// </summary>
		public void Cancel(bool wait)
		{
			cancelEvent.Set();
			if (wait)
			{
				while (!thread.Join(100))
					System.Windows.Forms.Application.DoEvents();
			}
		}

		internal void Start()
		{
			// Existing build tasks on the node are cleared before the new build can add any.
			node.ClearBuildTasks();
			timer.Start();
			thread.Start();
		}

		private void BuildThreadProc()
		{
			try
			{
				// Waits 500 ms for the mutex; only on timeout does it post the waiting message and
				// then block without limit. The release sits in an inner finally entered only
				// after the mutex is held.
				Mutex mutex = buildable.GetBuildMutex();
				if (mutex != null && !mutex.WaitOne(500))
				{
					ExtensionHost.BeginInvoke(ReportWaitingForConfiguration);
					mutex.WaitOne();
				}

				try
				{
					buildable.RunBuild(buildType, configuration, options, cancelEvent, request);
				}
				finally
				{
					mutex?.ReleaseMutex();
				}
			}
			catch (Exception ex)
			{
				// Any exception, including one from the mutex wait, is kept and later passed to
				// Completed.
				error = ex;
			}
			finally
			{
				// Posted in every case, so finish handling runs on the dispatcher after success or
				// failure.
				dispatcher.BeginInvoke(new ThreadStart(OnBuildThreadFinished));
			}
		}

		/// <summary>
		/// Can be called from the build thread: the lock guards the queue, and one drain is posted
		/// per message, though a single drain empties the whole queue and later ones may find it
		/// empty.
		/// </summary>
		public void OutputBuildMessage(string line, string formattedLine, ParsedBuildMessage message = default(ParsedBuildMessage))
		{
			lock (messageQueue)
			{
				messageQueue.Enqueue(new QueuedMessage { Text = formattedLine, Details = message });
			}
			dispatcher.BeginInvoke(new ThreadStart(ReportQueuedMessages));
		}

		private void ReportQueuedMessages()
		{
			// A re-entered drain returns at once; the drain already running picks up any new
			// messages.
			if (reportDepth != 0)
				return;

			Diagnostics2.Log.Info("ReportQueuedMessages()");
			try
			{
				reportDepth++;
				int reported = 0;
				while (true)
				{
					QueuedMessage msg;
					int count;
					lock (messageQueue)
					{
						// The lock is held only to dequeue, so pane output happens outside it and
						// the build thread is not blocked.
						count = messageQueue.Count;
						if (count < 1)
							break;
						msg = messageQueue.Dequeue();
					}

					Diagnostics2.Log.Info(string.Format("ReportQueuedMessages() - {0} queued messages", count));
					try
					{
						VSTASKPRIORITY priority;
						var messageType = msg.Details.Type;
						// An error with a valid location becomes a high-priority task item and a
						// warning with a valid location a normal one; everything else, including
						// an error without a location, is plain pane text and is not counted.
						if (messageType == ZalmeZa.Parsing.BuildLog.ParsedBuildMessageType.Error && msg.Details.Location.IsValid())
							priority = VSTASKPRIORITY.TP_HIGH;
						else if (messageType == ZalmeZa.Parsing.BuildLog.ParsedBuildMessageType.Warning && msg.Details.Location.IsValid())
							priority = VSTASKPRIORITY.TP_NORMAL;
						else
						{
							pane.OutputString(msg.Text + "\r\n");
							continue;
						}

						Diagnostics2.Log.Info(string.Format("ReportQueuedMessages() - reporting: {0}:{1} - {2} ({3})", msg.Details.Location.File.FullPath, msg.Details.Location.Position, msg.Details.Text, projectName));
						// When the remote-file setting is on and the node accepts the task, the
						// node owns the task item and only the text goes to the pane.
						if (ExtensionHost.ServiceLocator.GetSettings().Common.GUI.SpecialErrorReportingForRemoteFiles && node.TryAddBuildTask(msg.Details, priority))
							pane.OutputString(msg.Text + "\r\n");
						else
						{
							var location = msg.Details.Location;
							pane.OutputTaskItemStringEx(msg.Text + "\r\n", priority, VSTASKCATEGORY.CAT_BUILDCOMPILE, null, -1, location.File.FullPath, (uint)location.Position.Line, msg.Details.Text, "");
						}
						// Only task-item messages are counted, so FlushToTaskList runs only when
						// at least one was produced.
						reported++;
					}
					catch (Exception ex)
					{
						// A failure on one message is logged and the loop continues with the next.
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
				reportDepth--;
				// Exchange reads and clears the flag in one step, so a deferred completion is
				// raised only once.
				if (Interlocked.Exchange(ref completionPending, 0) != 0)
					Completed?.Invoke(error);
			}

			int remaining;
			lock (messageQueue)
			{
				// Messages that arrived after the loop ended are handled by the drains their own
				// OutputBuildMessage calls posted.
				remaining = messageQueue.Count;
			}
			if (remaining > 0)
				Diagnostics2.Log.Info(string.Format("Exiting ReportQueuedMessages() with {0} messages already queued up", remaining));
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			Tick?.Invoke();
		}

		private void ReportWaitingForConfiguration()
		{
			pane.OutputStringThreadSafe("Waiting for the project configuration to complete...\r\n");
		}

		private void OnBuildThreadFinished()
		{
			try
			{
				// The timer is stopped first so no Tick follows completion; if a drain is in
				// progress, Completed is deferred to it.
				timer.Stop();
				if (reportDepth > 0)
					completionPending = 1;
				else
					Completed?.Invoke(error);
			}
			catch
			{
			}

			try
			{
				// Reports success exactly when no error was stored, then disposes the options if
				// disposable; failures here are discarded separately from the completion step.
				options?.ReportBuildFinished(buildType, error == null);
				(options as IDisposable)?.Dispose();
			}
			catch
			{
			}
		}

		private struct QueuedMessage
		{
			public string Text;
			public ParsedBuildMessage Details;
		}
	}

	/// <summary>
	/// Adapts an IBuildConfiguration to IVsCfg names and debug/release flags.
	/// </summary>
	public class ConfigBase : IVsCfg
	{
		public readonly IBuildConfiguration Config;

		public ConfigBase(IBuildConfiguration config)
		{
			Config = config;
		}

		public int get_DisplayName(out string pbstrDisplayName)
		{
			// Example: name Debug and platform ARM give "Debug|ARM".
			pbstrDisplayName = Config.GetName() + "|" + Config.GetPlatform();
			return VSConstants.S_OK;
		}

		public int get_IsDebugOnly(out int pfIsDebugOnly)
		{
			// IsDebugConfiguration is nullable: true gives debug-only, false gives release-only,
			// and null leaves both flags 0.
			pfIsDebugOnly = Config.IsDebugConfiguration().GetValueOrDefault() ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int get_IsReleaseOnly(out int pfIsReleaseOnly)
		{
			pfIsReleaseOnly = Config.IsDebugConfiguration() == false ? 1 : 0;
			return VSConstants.S_OK;
		}

		public override string ToString()
		{
			return Config.GetName();
		}
	}

	/// <summary>
	/// One wrapper per configuration; it creates its BuildableConfig lazily and caches property
	/// pages per page provider.
	/// </summary>
	public class ProjectConfig : ConfigBase, IVsProjectCfg, IVsCfg, ISpecifyPropertyPages, IServiceContext, IVsDebuggableProjectCfg
	{
		public readonly ConfigProvider Provider;
		BuildableConfig buildImpl;
		PropertyPageEntry[] propertyPages;
		IPropertyPageProvider lastConfiguration;

		public ProjectConfig(ConfigProvider p, IBuildConfiguration _conf) : base(_conf)
		{
			Provider = p;
		}

		#region IVsProjectCfg Members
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
			ppIVsProjectCfgProvider = Provider;
			return VSConstants.S_OK;
		}

		public int get_BuildableProjectCfg(out IVsBuildableProjectCfg ppIVsBuildableProjectCfg)
		{
			// Created once per wrapper and reused, so advised build callbacks persist across
			// builds of this configuration.
			if (buildImpl == null)
				buildImpl = new BuildableConfig(this);
			ppIVsBuildableProjectCfg = buildImpl;
			return VSConstants.S_OK;
		}
		#endregion

		#region IVsCfg Members
		public int get_CanonicalName(out string pbstrCanonicalName)
		{
			// The canonical name is the same "Name|Platform" string as the display name.
			return get_DisplayName(out pbstrCanonicalName);
		}
		#endregion
		#region IVsCfg Members
		public int get_Platform(out Guid pguidPlatform)
		{
			pguidPlatform = Guid.Empty;
			return VSConstants.S_OK;
		}
		#endregion
		#region IVsCfg Members
		public int get_IsPackaged(out int pfPackaged)
		{
			pfPackaged = 0;
			return VSConstants.S_OK;
		}
		#endregion
		#region IVsCfg Members
		public int get_IsSpecifyingOutputSupported(out int pfSupported)
		{
			pfSupported = 1;
			return VSConstants.S_OK;
		}

		public int get_TargetCodePage(out uint puiTargetCodePage)
		{
			// Reports the system's default code page.
			puiTargetCodePage = (uint)System.Text.Encoding.Default.CodePage;
			return VSConstants.S_OK;
		}

		public int get_UpdateSequenceNumber(ULARGE_INTEGER[] puliUSN)
		{
			// Writes a zeroed value into the first element; the caller must supply at least one.
			puliUSN[0] = new ULARGE_INTEGER();
			return VSConstants.S_OK;
		}

		public int get_RootURL(out string pbstrRootURL)
		{
			pbstrRootURL = null;
			return VSConstants.S_OK;
		}
		#endregion

		#region Misc Members Needed by properties
		public Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider
		{
			get
			{
				Microsoft.VisualStudio.OLE.Interop.IServiceProvider ret;
				// Resolves services through the site of the project node.
				Provider.projectNode.GetSite(out ret);
				return ret;
			}
		}

		public object GetService(Type f)
		{
			// Refreshes the cached pages first so the lookup uses the current page provider.
			GetPropertyPages();
			var pages = propertyPages;
			if (pages == null)
				return null;
			// If no page matches the type, FirstOrDefault returns null and null is returned.
			return pages.FirstOrDefault(a => a.PageType == f)?.Instance;
		}

		void GetPropertyPages()
		{
			var configuration = Provider.configSource?.Source;

			// Pages are fetched again when nothing is cached or the provider differs by reference;
			// with a null provider the earlier pages, possibly null, are kept.
			if (propertyPages == null || configuration != lastConfiguration)
			{
				if (configuration != null)
				{
					propertyPages = configuration.GetPropertyPages(Config);
					lastConfiguration = configuration;
				}
			}
		}

		public void GetPages(CAUUID[] pages)
		{
			GetPropertyPages();
			// pages[0] is written only when at least one page exists, otherwise it is left
			// untouched.
			if ((propertyPages?.Length ?? 0) > 0)
				pages[0] = PackageUtilities.CreateCAUUIDFromGuidArray(propertyPages.Select(a => a.PageType.GUID).ToArray());
		}
		#endregion

		#region IVsDebuggableProjectCfg Members
		public int DebugLaunch(uint grfLaunch)
		{
			// E_FAIL when the host project cannot launch.
			var launcher = Provider.projectNode.HostProject as IDebugLauncher;
			if (launcher == null)
				return VSConstants.E_FAIL;

			// Only the NoDebug bit is tested: set launches with true, clear with false.
			if ((grfLaunch & (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug) == (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug)
				launcher.Launch(Config, true);
			else
				launcher.Launch(Config, false);
			return VSConstants.S_OK;
		}

		public int QueryDebugLaunch(uint grfLaunch, out int pfCanLaunch)
		{
			// Reports 0 when the host is not a launcher or CanLaunch returns false.
			pfCanLaunch = ((Provider.projectNode.HostProject as IDebugLauncher)?.CanLaunch(Config) ?? false) ? 1 : 0;
			return VSConstants.S_OK;
		}

		public void ClearCachedDebugProperties()
		{
			Provider.projectNode.HostProject.ClearCachedDebugProperties(Config);
		}
		#endregion
	}

	#region BuildableConfig
	/// <summary>
	/// Starts builds, cleans and up-to-date checks for one ProjectConfig, recording jobs in the
	/// provider's shared activeJob.
	/// </summary>
	private class BuildableConfig : IVsBuildableProjectCfg
	{
		private ProjectConfig ProjectConfiguration;

		/// <summary>
		/// Build status callbacks that receive BuildBegin, Tick and BuildEnd.
		/// </summary>
		private EventSinkList<IVsBuildStatusCallback> builder = new EventSinkList<IVsBuildStatusCallback>();

		public BuildableConfig(ProjectConfig p)
		{
			ProjectConfiguration = p;
		}
		#region IVsBuildableProjectCfg Members
		public int get_ProjectCfg(out IVsProjectCfg ppIVsProjectCfg)
		{
			ppIVsProjectCfg = ProjectConfiguration;
			return VSConstants.S_OK;
		}

		public int AdviseBuildStatusCallback(IVsBuildStatusCallback pIVsBuildStatusCallback, out uint pdwCookie)
		{
			return builder.Advise(pIVsBuildStatusCallback, out pdwCookie);
		}
		public int UnadviseBuildStatusCallback(uint dwCookie)
		{
			return builder.Unadvise(dwCookie);
		}

		private IBuildableProject BuildableProject
		{
			get
			{
				return ProjectConfiguration.Provider.projectNode.HostProject as IBuildableProject;
			}
		}

		void StartBuildJob(IBuildableProject project, VirtualProjectBuildType buildType, IVsOutputWindowPane pane)
		{
			((HierarchyNodeBase)ProjectConfiguration.Provider.projectNode).Package.ReportFinishedProjectBuildingForFuture();

			// cnt starts at 1; a sink setting it to 0 aborts with OperationCanceledException
			// before any job exists, so later sinks get no BuildBegin and no BuildEnd follows.
			int cnt = 1;

			foreach (var c in builder.Sinks)
			{
				c.BuildBegin(ref cnt);
				if (cnt == 0)
					throw new OperationCanceledException();
			}

			// TakePendingBuildRequest hands the node's pending request to this job.
			var p = new BackgroundBuildJob(project, ProjectConfiguration.Config, buildType, pane, ProjectConfiguration.Provider.projectNode, ProjectConfiguration.Provider.projectNode.TakePendingBuildRequest());

			p.Completed += (error) =>
			{
				// BuildAbortedException is treated as a silent stop; other errors go to the pane
				// and are then shown to the user.
				if (error != null && !(error is BuildAbortedException))
				{
					ExtensionHost.BeginInvoke(() => { pane.OutputStringThreadSafe(Dialogs2.GetInnermostException(error).Message + "\r\n"); });

					if (error is CMakePresetsException)
					{
						// A CMake presets error offers to open the project's property page instead
						// of the generic exception report.
						string textToShow = error.Message + ".\r\nWould you like to review and configure the CMake presets for the current project?";
						if (Dialogs2.AskYesNo(textToShow))
							(ProjectConfiguration.Provider.projectNode.HostProject as IPropertyPageOwner).ShowPropertyPage(null, true);
					}
					else
						Dialogs2.ReportException(error);
				}

				// BuildEnd receives 1 only when there was no error, so aborted builds also report
				// 0.
				foreach (var c in builder.Sinks)
					c.BuildEnd(error == null ? 1 : 0);
			};
			p.Tick += () =>
			{
				try
				{
					// cont is shared across sinks; once one returns 0, Cancel(false) is requested
					// without waiting and may be requested again by later sinks in the same tick,
					// which only sets the event again.
					int cont = 1;
					foreach (var c in builder.Sinks)
					{
						c.Tick(ref cont);
						if (cont == 0)
							p.Cancel(false);
					}
				}
				catch (Exception) {}
			};
			// Recorded on the provider so the start and query methods of every configuration see
			// this job.
			ProjectConfiguration.Provider.activeJob = p;
			p.Start();
		}

		public int StartBuild(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
		{
			var conf = BuildableProject;
			// E_FAIL when the host is not buildable or any configuration's job is still running.
			if (conf == null || ProjectConfiguration.Provider.activeJob?.IsFinished == false)
				return VSConstants.E_FAIL;

			// Bit 1 of dwOptions selects rebuild: dwOptions 1 gives RebuildProject, 0 gives
			// BuildProject.
			StartBuildJob(conf, (dwOptions & 1) != 0 ? VirtualProjectBuildType.RebuildProject : VirtualProjectBuildType.BuildProject, pIVsOutputWindowPane);
			return VSConstants.S_OK;
		}

		public int StartClean(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
		{
			var conf = BuildableProject;
			if (conf == null || ProjectConfiguration.Provider.activeJob?.IsFinished == false)
				return VSConstants.E_FAIL;

			StartBuildJob(conf, VirtualProjectBuildType.CleanProject, pIVsOutputWindowPane);
			return VSConstants.S_OK;
		}

		public int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
		{
			var conf = BuildableProject;
			if (conf == null)
				return VSConstants.E_FAIL;

			// E_FAIL while the node's pending build request is in progress.
			if (ProjectConfiguration.Provider.projectNode.GetPendingBuildRequest()?.InProgress ?? false)
				return VSConstants.E_FAIL;

			// CheckUpToDate is told whether the pane is null; a false result returns E_FAIL and
			// leaves the pending request in place, and only an up-to-date result consumes it.
			if (!conf.CheckUpToDate(pIVsOutputWindowPane == null, ProjectConfiguration.Config))
				return VSConstants.E_FAIL;

			ProjectConfiguration.Provider.projectNode.TakePendingBuildRequest();

			return VSConstants.S_OK;
		}

		public int QueryStatus(out int pfBuildDone)
		{
			// With no job yet, the build counts as done.
			pfBuildDone = (ProjectConfiguration.Provider.activeJob?.IsFinished ?? true) ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int Stop(int fSync)
		{
			// Stop without a job succeeds; a nonzero fSync waits through Cancel(true).
			var job = ProjectConfiguration.Provider.activeJob;
			if (job == null)
				return VSConstants.S_OK;

			job.Cancel(fSync != 0);
			return VSConstants.S_OK;
		}

		public int Wait(uint dwMilliseconds, int fTickWhenMessageQNotEmpty)
		{
			return VSConstants.E_NOTIMPL;
		}

		public int QueryStartBuild(uint dwOptions, int[] pfSupported, int[] pfReady)
		{
			// Each flag is written only when its array is non-null; readiness follows the same
			// rule as QueryStatus.
			if (pfSupported != null)
				pfSupported[0] = BuildableProject != null ? 1 : 0;
			if (pfReady != null)
				pfReady[0] = ProjectConfiguration.Provider.activeJob?.IsFinished ?? true ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int QueryStartClean(uint dwOptions, int[] pfSupported, int[] pfReady)
		{
			if (pfSupported != null)
				pfSupported[0] = BuildableProject != null ? 1 : 0;
			if (pfReady != null)
				pfReady[0] = ProjectConfiguration.Provider.activeJob?.IsFinished ?? true ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int QueryStartUpToDateCheck(uint dwOptions, int[] pfSupported, int[] pfReady)
		{
			if (pfSupported != null)
				pfSupported[0] = BuildableProject != null ? 1 : 0;
			// Up-to-date checks always report ready, even while a build job is running.
			if (pfReady != null)
				pfReady[0] = 1;
			return VSConstants.S_OK;
		}
		#endregion
	}
	#endregion

	/// <summary>
	/// Supplies the current property page provider, read again each time a ProjectConfig needs its
	/// pages.
	/// </summary>
	public interface IConfigSource
	{
		IPropertyPageProvider Source { get; }
	}
}
#pragma warning restore CS0618 // Type or member is obsolete
