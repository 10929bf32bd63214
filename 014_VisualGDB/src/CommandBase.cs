/*
 * Tracks the solution's startup project and pushes its kind and VisualGDB settings to the
 * package's command manager and to two command UI contexts. UpdateStartupProject stores the
 * project and its hierarchy, then RefreshStartupState classifies the project and calls the
 * overridable OnStartupStateChanged. That method turns the Arduino and ESP-IDF contexts on only
 * for Normal projects. OnSolutionConfigurationChanged raises StartupHierarchyChanged on every
 * call, but refreshes only when the active solution configuration name differs from the last one
 * seen.
 */
using System;
using EnvDTE;
using MSXML2;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.VSPackage;
using EnvDTE80;

internal class CommandBase
{
	protected readonly EnvDTE.DTE Dte;
	public readonly VisualGDB.VSPackage.VisualGDBPackageCommon PackageCommon;
	private readonly CommandBase.CommandUIContext arduinoContext;
	private readonly CommandBase.CommandUIContext espIdfContext;
	internal EnvDTE.Project StartupProject;
	private Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hostHierarchy;

	/// <summary>
	/// Starts null, so the first configuration name seen that is not null triggers a refresh; a
	/// repeated name skips it.
	/// </summary>
	private string lastKnownActiveSolutionConfigName;

	protected CommandBase(EnvDTE.DTE dte, VisualGDB.VSPackage.VisualGDBPackageCommon package)
	{
		this.Dte = dte;
		this.PackageCommon = package;
		var targetMonitor = package.GetService<Microsoft.VisualStudio.Shell.Interop.SVsShellMonitorSelection, Microsoft.VisualStudio.Shell.Interop.IVsMonitorSelection>();
		this.arduinoContext = new CommandBase.CommandUIContext(targetMonitor, typeof(ArduinoProjectContext).GUID);
		this.espIdfContext = new CommandBase.CommandUIContext(targetMonitor, typeof(EspIdfProjectContext).GUID);
	}

	public SolutionConfigurationKey GetActiveConfiguration()
	{
		// Null-conditional access yields the default key when there is no startup project, no
		// configuration manager or no active configuration.
		var config = this.StartupProject?.ConfigurationManager?.ActiveConfiguration;
		if (config == null)
		{
			return default(SolutionConfigurationKey);
		}
		return new SolutionConfigurationKey(config.ConfigurationName, config.PlatformName);
	}

	public VisualGDBProjectSettings2 GetProjectSettings()
	{
		VisualGDBProjectSettings2 settings;
		// The returned kind is discarded; callers get only the settings that GetProjectKind writes
		// out.
		ProjectKindDetector.GetProjectKind(this.Dte, this.StartupProject, out settings);
		return settings;
	}

	protected void UpdateStartupProject(StartupProjectInfo info)
	{
		this.StartupProject = info.Project;
		// Both fields must be set before the refresh, because RefreshStartupState reads
		// StartupProject.
		this.hostHierarchy = info.Hierarchy;
		this.RefreshStartupState();
	}

	protected virtual void OnStartupStateChanged(ProjectKind kind, VisualGDBProjectSettings2 settings, string projectPath)
	{
		// This call sits outside the try, so its exceptions reach RefreshStartupState, which logs
		// them; failures while setting the two contexts are swallowed.
		this.PackageCommon.CommandManager.UpdateContextFlagsAtStartup(kind, settings);
		try
		{
			this.arduinoContext.IsActive = kind == ProjectKind.Normal && ProjectKindDetector.IsArduinoProject(settings);
			this.espIdfContext.IsActive = kind == ProjectKind.Normal && ProjectKindDetector.IsEspIdfProject(settings);
		}
		catch
		{
		}
	}

	public void RefreshStartupState()
	{
		try
		{
			VisualGDBProjectSettings2 visualGDBSettings;
			var kind = ProjectKindDetector.GetProjectKind(this.Dte, this.StartupProject, out visualGDBSettings);
			// FullName is null when there is no startup project.
			this.OnStartupStateChanged(kind, visualGDBSettings, this.StartupProject?.FullName);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to handle startup project change");
		}
	}

	public event Action<IVsHierarchy> StartupHierarchyChanged;

	protected void OnSolutionConfigurationChanged(IVsHierarchy activeProject)
	{
		// Subscribers are notified before the solution check, so they hear about the hierarchy
		// even when no solution is open.
		StartupHierarchyChanged?.Invoke(activeProject);
		var sln = ((EnvDTE._DTE)Dte).Solution;
		if (sln == null)
			return;

		var active = sln.SolutionBuild.ActiveConfiguration.Name;
		if (active == lastKnownActiveSolutionConfigName)
			return;

		(hostHierarchy as VirtualProjectNode)?.NotifyActiveConfigChanged();
		lastKnownActiveSolutionConfigName = active;
		RefreshStartupState();
	}

	public class CommandUIContext
	{
		private readonly Microsoft.VisualStudio.Shell.Interop.IVsMonitorSelection monitorSelection;
		private uint cookie;

		public CommandUIContext(Microsoft.VisualStudio.Shell.Interop.IVsMonitorSelection selection, Guid contextGuid)
		{
			this.monitorSelection = selection;
			// With no selection service the cookie stays 0, and IsActive then reads false and
			// ignores writes.
			if (selection != null)
			{
				selection.GetCmdUIContextCookie(ref contextGuid, out this.cookie);
			}
		}

		public bool IsActive
		{
			get
			{
				if (this.monitorSelection == null)
				{
					return false;
				}
				int num;
				this.monitorSelection.IsCmdUIContextActive(this.cookie, out num);
				return num != 0;
			}
			set
			{
				if (this.monitorSelection == null)
				{
					return;
				}
				this.monitorSelection.SetCmdUIContext(this.cookie, value ? 1 : 0);
			}
		}
	}
}
