/*
 * Tracks the solution's startup project and passes its detected kind to the package's command
 * manager and to two UI context flags. Derived classes call UpdateStartupProject when a startup
 * project is detected and OnActiveConfigurationChanged when the configuration changes. Both can
 * end in RefreshStartupProject, which resolves the project kind and calls the virtual
 * OnStartupProjectStateChanged. UiContextFlag wraps the cookie the shell selection monitor returns
 * for a GUID.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.VSPackage;

internal class StartupProjectWatcher
{
	protected readonly DTE Dte;
	public readonly VisualGDBPackageCommon Package;


	/// <summary>
	/// Set active only for a VisualGDB-kind startup project that passes the matching project-type
	/// check in OnStartupProjectStateChanged.
	/// </summary>
	readonly UiContextFlag ArduinoProjectState;
	readonly UiContextFlag EspIdfProjectState; 

	internal Project StartupProject;

	/// <summary>
	/// From the last detection; notified of solution configuration changes when it is a
	/// ProjectNode.
	/// </summary>
	IVsHierarchy _underlyingHierarchy;

	protected StartupProjectWatcher(DTE dte, VisualGDBPackageCommon package)
	{
		UiAutomationHandshaker.Instance.CheckAndHandleForGlobalSingleton();
		DebugLoggingConfigurator.Instance.CreateOrKeepExisting(null);
		Dte = dte;
		Package = package;

		// If this service is null, both flags read as inactive and ignore writes.
		var uiShell = package.GetService<SVsShellMonitorSelection, IVsMonitorSelection>();
		ArduinoProjectState = new UiContextFlag(uiShell, typeof(ArduinoProjectUIContext).GUID);
		EspIdfProjectState = new UiContextFlag(uiShell, typeof(EspIdfProjectUIContext).GUID);
	}

	/// <summary>
	/// Returns the default value when there is no startup project, configuration manager or active
	/// configuration.
	/// </summary>
	public ConfigurationAndPlatform GetActiveConfiguration()
	{
		var cfg = StartupProject?.ConfigurationManager?.ActiveConfiguration;
		if (cfg == null)
			return default(ConfigurationAndPlatform);
		return new ConfigurationAndPlatform(cfg.ConfigurationName, cfg.PlatformName);
	}

	/// <summary>
	/// Resolves the settings again on each call; the returned project kind is discarded.
	/// </summary>
	public VisualGDBProjectSettings2 GetProjectSettings()
	{
		VisualGDBProjectSettings2 settings;
		AndroidProjectDetector.ResolveProjectKind(Dte, StartupProject, out settings);
		return settings;
	}

	/// <summary>
	/// The fields are assigned first so that RefreshStartupProject reads the new project.
	/// </summary>
	protected void UpdateStartupProject(StartupProjectEvents.ProjectDetectionDetails args)
	{
		StartupProject = args.Project;
		_underlyingHierarchy = args.Hierarchy;
		RefreshStartupProject();
	}

	protected virtual void OnStartupProjectStateChanged(AndroidProjectKind newState, VisualGDBProjectSettings2 settings, string projectFile)
	{
		// This call is outside the try, so its exceptions reach RefreshStartupProject, which logs
		// them; flag errors are swallowed here.
		Package.CommandManager.OnProjectKindChanged(newState, settings);
		try
		{
			ArduinoProjectState.IsActive = newState == AndroidProjectKind.VisualGDB && AndroidProjectDetector.IsArduinoProject(settings);
			EspIdfProjectState.IsActive = newState == AndroidProjectKind.VisualGDB && AndroidProjectDetector.IsEspIdfProject(settings);
		}
		catch
		{
		}
	}

	public void RefreshStartupProject()
	{
		try
		{
			VisualGDBProjectSettings2 settings;
			var state = AndroidProjectDetector.ResolveProjectKind(Dte, StartupProject, out settings);
			OnStartupProjectStateChanged(state, settings, StartupProject?.FullName);
		}
		catch (Exception ex)
		{
			Log.Default.Exception(ex, "failed to handle startup project change");
		}
	}

	public event Action<IVsHierarchy> StartupProjectChanged;

	private string _lastSelectedSolutionConfig;

	/// <summary>
	/// Listeners are notified on every call. The refresh runs only when the solution configuration
	/// name differs from the last one seen, so the first call with any non-null name refreshes.
	/// </summary>
	protected void OnActiveConfigurationChanged(IVsHierarchy newHierarchy)
	{
		StartupProjectChanged?.Invoke(newHierarchy);

		var solution = Dte.Solution;
		if (solution == null)
			return;

		var config = solution.SolutionBuild.ActiveConfiguration.Name;
		if (config == _lastSelectedSolutionConfig)
			return;

		(_underlyingHierarchy as ProjectNode)?.OnSolutionConfigurationChanged();
		_lastSelectedSolutionConfig = config;
		RefreshStartupProject();
	}


	public class UiContextFlag
	{
		private readonly IVsMonitorSelection _monSelection;
		uint _cookie;

		/// <summary>
		/// The cookie is fetched once. Returned status codes from the monitor are ignored here and
		/// in IsActive.
		/// </summary>
		public UiContextFlag(IVsMonitorSelection monSelection, Guid guid)
		{
			_monSelection = monSelection;
			if (monSelection != null)
				monSelection.GetCmdUIContextCookie(ref guid, out _cookie);
		}

		public bool IsActive
		{
			get
			{
				if (_monSelection == null)
					return false;
				int val;
				_monSelection.IsCmdUIContextActive(_cookie, out val);
				return val != 0;
			}
			set
			{
				if (_monSelection != null)
					_monSelection.SetCmdUIContext(_cookie, value ? 1 : 0);
			}
		}
	}
}
