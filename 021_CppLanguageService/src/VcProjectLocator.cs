/*
 * Keeps enough data to find a Visual Studio project again later. GetDteProject looks up the
 * project's unique name through IVsSolution on every call and requires the returned property to be
 * a DTE Project. GetVcProject passes that project, with the solution, to
 * ProjectLookup.ResolveProject.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio;
using System;

class VcProjectLocator
{
    private DTE _dte;
    string _sc;
    public readonly string FullName;
    ProjectLookup _project;
    readonly Microsoft.VisualStudio.Shell.Interop.IVsSolution _SolutionService;

    public VcProjectLocator(ProjectLookup project, IVsSolution solutionService, Project dteProject)
    {
        _SolutionService = solutionService;
        FullName = dteProject.FullName;
        _project = project;
        _dte = dteProject.DTE;
        _sc = dteProject.UniqueName;
    }

    public IVCProject GetVcProject() => _project.ResolveProject(_dte.Solution, GetDteProject());

    public Project GetDteProject()
    {
        // A failed lookup or a property that is not a DTE Project throws instead of returning
        // null.
        _SolutionService.GetProjectOfUniqueName(_sc, out var h);
        if (h == null)
            throw new Exception("Failed to get IVsProject for " + _sc);
        h.GetProperty(0xFFFFFFFE, -2027, out var dte);
        if (!(dte is Project p))
            throw new Exception("Failed to get DTE.Project for " + _sc);
        return p;
    }
}
