/*
 * Stores a Visual Studio project's unique name and looks the project up again through the solution
 * on each request, so no Project object is kept. GetProject turns the hierarchy into its
 * automation Project, and GetVcProject hands that result with the DTE solution to the locator.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using GalleRio;

internal class VcProjectResolver
{
  private DTE dte;
  private string uniqueName;
  public readonly string FullName;
  private IVcProjectLocator locator;
  private readonly IVsSolution solution;

  public VcProjectResolver(IVcProjectLocator locator, IVsSolution solution, Project project)
  {
    this.solution = solution;
    this.FullName = project.FullName;
    this.locator = locator;
    this.dte = project.DTE;
    this.uniqueName = project.UniqueName;
  }

  public IVCProject GetVcProject()
  {
    return this.locator.FindVcProject(this.dte.Solution, this.GetProject());
  }

  public Project GetProject()
  {
    IVsHierarchy hierarchy;
    this.solution.GetProjectOfUniqueName(this.uniqueName, out hierarchy);
    if (hierarchy == null)
      throw new Exception("Failed to get IVsProject for " + this.uniqueName);
    object obj;
    // The item id 0xFFFFFFFE is the hierarchy root, so this reads the project's own automation
    // object.
    hierarchy.GetProperty(0xFFFFFFFE, (int) __VSHPROPID.VSHPROPID_ExtObject, out obj);
    if (!(obj is Project project))
      throw new Exception("Failed to get DTE.Project for " + this.uniqueName);
    return project;
  }
}
