/*
 * Tracks the solution's startup project and mirrors its state into the Visual Studio shell.
 * UpdateStartupProject stores the project and hierarchy and then calls RefreshStartupProject. That
 * method gets issue flags and settings from VSUtils.IsStartupProjectVisualGDBProject and hands
 * them to the overridable ApplyStartupProject, which updates the command manager and switches two
 * command UI contexts. OnHierarchyActivated raises ActiveHierarchyChanged and refreshes only when
 * the solution's active configuration name has changed since the last refresh it triggered.
 * CmdUiContextFlag wraps a monitor-selection cookie so that a UI context can be read and set as a
 * bool.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.VSPackage;

internal class ProjectContextBase
{
  protected readonly DTE Dte;
  public readonly VisualGDBPackageCommon HostPackage;

  readonly CmdUiContextFlag _startupProjectContextTransport, _startupProjectContextConnection;

  internal Project StartupProject;

  protected ProjectContextBase(DTE _DTE, VisualGDBPackageCommon mainPackage)
  {
    DiagnosticEventManager.RefreshDiagnosticEventSource();
    VisualGDBIcons.IconSet.AssertIntegrity(null);

    Dte = _DTE;
    HostPackage = mainPackage;
    var monitorSelection = mainPackage.GetService<SVsShellMonitorSelection, IVsMonitorSelection>();
    _startupProjectContextTransport = new CmdUiContextFlag(monitorSelection, typeof(HSSTransportUIContext).GUID);
    _startupProjectContextConnection = new CmdUiContextFlag(monitorSelection, typeof(VCUpdateDescriptionStore).GUID);
  }

  public VCConfiguration GetActiveConfiguration()
  {
    // The null-conditional chain returns the default value when there is no startup project, no
    // configuration manager or no active configuration.
    var cfg = StartupProject?.ConfigurationManager?.ActiveConfiguration;
    if (cfg == null)
      return default(VCConfiguration);

    return new VCConfiguration(cfg.ConfigurationName, cfg.PlatformName);
  }

  /// <summary>
  /// Only the out settings are returned; the issue flags from the same call are discarded.
  /// </summary>
  public VisualGDBProjectSettings2 GetProjectSettings() { VisualGDBProjectSettings2 settings; VSUtils.IsStartupProjectVisualGDBProject(Dte, StartupProject, out settings); return settings; }

  protected void UpdateStartupProject(StartupProjectPreprocessingResults results)
  {
    StartupProject = results.Project;
    _activeHierarchy = results.Hierarchy;
    // StartupProject must be assigned before this call, because the refresh reads it.
    RefreshStartupProject();
  }

  protected virtual void ApplyStartupProject(StartupProjectIssueFlags applicableIssues, VisualGDBProjectSettings2 settings, string solutionPath)
  {
    HostPackage.CommandManager.UpdateStartupProjectIssues(applicableIssues, settings);

    try
    {
      // Each context is active only when the flags equal Shown exactly, so any combined flag value
      // turns both contexts off. Failures here are swallowed, which keeps the issue update above
      // in effect.
      _startupProjectContextTransport.IsActive = (applicableIssues == StartupProjectIssueFlags.Shown) && VSUtils.UsesDravidorHSS(settings);
      _startupProjectContextConnection.IsActive = (applicableIssues == StartupProjectIssueFlags.Shown) && VSUtils.UsesLegacyHSS(settings);
    }
    catch { }
  }

  public void RefreshStartupProject()
  {
    try
    {
      VisualGDBProjectSettings2 settings;
      var svGDBError = VSUtils.IsStartupProjectVisualGDBProject(Dte, StartupProject, out settings);
      // When StartupProject is null, a null solution path is passed on.
      ApplyStartupProject(svGDBError, settings, StartupProject?.FullName);
    }
    catch(Exception ex)
    {
      // Failures are logged and not rethrown, so the caller never sees an exception.
      Logs.Plugin.D(ex, "failed to handle startup project change");
    }
  }

  IVsHierarchy _activeHierarchy;
  string _lastActiveConfigurationName;
  public event Action<IVsHierarchy> ActiveHierarchyChanged;

  protected void OnHierarchyActivated(IVsHierarchy hierarchy)
  {
    ActiveHierarchyChanged?.Invoke(hierarchy);

    var currSolution = Dte.Solution;
    if (currSolution == null)
      return;

    string currActiveConfigurationName = currSolution.SolutionBuild.ActiveConfiguration.Name;
    // The first activation always passes this check, because the last name starts as null. Later
    // activations with an unchanged name stop here, which skips the hierarchy notification and the
    // refresh.
    if (currActiveConfigurationName == _lastActiveConfigurationName)
      return;

    (_activeHierarchy as VCProjectHierarchy)?.ActiveConfigurationChanged();
    _lastActiveConfigurationName = currActiveConfigurationName;
    RefreshStartupProject();
  }

  public class CmdUiContextFlag
  {
    readonly IVsMonitorSelection _monitorSelection;
    uint _cookie;

    public CmdUiContextFlag(IVsMonitorSelection monitorSelection, Guid uiGuid)
    {
      _monitorSelection = monitorSelection;
      // A null monitor leaves the cookie at 0, and both accessors then do nothing.
      monitorSelection?.GetCmdUIContextCookie(ref uiGuid, out _cookie);
    }

    public bool IsActive
    {
      get
      {
        if (_monitorSelection == null)
          return false;

        int result;
        _monitorSelection.IsCmdUIContextActive(_cookie, out result);
        // The shell reports an active context as a nonzero int.
        return result != 0;
      }

      set
      {
        if (_monitorSelection == null)
          return;

        _monitorSelection.SetCmdUIContext(_cookie, value ? 1 : 0);
      }
    }
  }
}
