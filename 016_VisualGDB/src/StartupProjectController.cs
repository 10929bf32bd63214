/*
 * Tracks the solution's startup project and pushes its kind and settings to the command manager
 * and to two Visual Studio UI-context flags. Derived classes feed changes in through
 * HandleProjectChange and HandleSolutionConfigChanged. Both end in RefreshState, which detects the
 * project kind and passes it to the overridable ApplyProjectState; errors there are logged rather
 * than thrown.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using VisualGDB.VSPackage;

class StartupProjectController
{
	protected readonly DTE Dte;
	public readonly VisualGDBPackageCommon Package;

	/// <summary>
	/// Wraps a command UI context whose cookie is fetched once from a GUID. Without a
	/// selection-monitor service, the context reads as inactive and writes are ignored.
	/// </summary>
	public class UiContextCookie
	{
		private readonly IVsMonitorSelection monitorSelection;
		uint cookie;

		public UiContextCookie(IVsMonitorSelection monitorSelection, Guid id)
		{
			this.monitorSelection = monitorSelection;
			if (monitorSelection != null)
				monitorSelection.GetCmdUIContextCookie(ref id, out cookie);
		}

		public bool IsActive
		{
			get
			{
				if (monitorSelection == null)
					return false;

				int value;
				monitorSelection.IsCmdUIContextActive(cookie, out value);
				return value != 0;
			}
			set
			{
				if (monitorSelection == null)
					return;

				monitorSelection.SetCmdUIContext(cookie, value ? 1 : 0);
			}
		}
	}

	internal Project StartupProject;
	IVsHierarchy startupHierarchy;

	protected StartupProjectController(DTE dte, VisualGDBPackageCommon package)
	{
		lf2.r.c1();
		TelemetryEvents.q.h(null);

		Dte = dte;
		this.Package = package;
		var mon = package.GetService<SVsShellMonitorSelection, IVsMonitorSelection>();
		debugModeContextFlag = new UiContextCookie(mon, typeof(ArduinoProjectContext).GUID);
		cppModeContextFlag = new UiContextCookie(mon, typeof(EspIdfProjectContext).GUID);
	}

	public ConfigurationIdentifier GetActiveConfiguration()
	{
		// With no startup project, configuration manager or active configuration, an empty
		// identifier is returned.
		var cfg = StartupProject?.ConfigurationManager?.ActiveConfiguration;
		if (cfg == null)
			return new ConfigurationIdentifier();

		return new ConfigurationIdentifier(cfg.ConfigurationName, cfg.PlatformName);
	}

	/// <summary>
	/// Returns the current settings for the startup project
	/// </summary>
	public VisualGDB.VisualGDBProjectSettings2 GetProjectSettings()
	{
		VisualGDB.VisualGDBProjectSettings2 projectSettings;
		var type = ProjectKindDetector.GetProjectKind(Dte, StartupProject, out projectSettings);
		return projectSettings;
	}

	readonly UiContextCookie debugModeContextFlag, cppModeContextFlag;

	protected void HandleProjectChange(MenuCommandManager.StartupProjectInfo info)
	{
		StartupProject = info.Project;
		startupHierarchy = info.Hierarchy;
		RefreshState();
	}

	/// <summary>
	/// The settings are applied first. The Arduino-GUID flag is set only for StandardGDB projects
	/// that IsArduinoProject accepts, and the EspIdf-GUID flag only for those IsEspIdfProject
	/// accepts. Errors while setting the flags are swallowed.
	/// </summary>
	protected virtual void ApplyProjectState(ProjectStatus type, VisualGDB.VisualGDBProjectSettings2 projectSettings, string name)
	{
		Package.CommandManager.ApplyProjectSettings(type, projectSettings);
		try
		{
			debugModeContextFlag.IsActive = (type == ProjectStatus.StandardGDB && ProjectKindDetector.IsArduinoProject(projectSettings));
			cppModeContextFlag.IsActive = (type == ProjectStatus.StandardGDB && ProjectKindDetector.IsEspIdfProject(projectSettings));
		}
		catch 
		{
		}
	}

	public void RefreshState()
	{
		try
		{
			VisualGDB.VisualGDBProjectSettings2 projectSettings;
			var type = ProjectKindDetector.GetProjectKind(Dte, StartupProject, out projectSettings);
			ApplyProjectState(type, projectSettings, StartupProject?.FullName);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to handle startup project change");
		}
	}

	public event Action<IVsHierarchy> StartupProjectChanged;
	string LastActiveConfiguration;
	/// <summary>
	/// Subscribers are notified on every call. The project node is notified and state refreshed
	/// only when the active solution configuration name differs from the last one seen. The first
	/// call refreshes unless that name is null.
	/// </summary>
	protected void HandleSolutionConfigChanged(IVsHierarchy project)
	{
		StartupProjectChanged?.Invoke(project);
		var config = Dte.Solution?.SolutionBuild.ActiveConfiguration.Name;
		if (config == LastActiveConfiguration)
			return;
		(startupHierarchy as ProjectNode)?.NotifyActiveConfigChanged();
		LastActiveConfiguration = config;

		RefreshState();
	}
}
