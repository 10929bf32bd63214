/*
 * Keeps what is needed to find a Visual Studio project again and re-resolves it on demand.
 * GetDteProject looks the project up in the solution by unique name and takes its automation
 * object from the hierarchy root, and GetVcProject passes that project, with the solution, to the
 * resolver.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;

internal class DteProjectLocator
{
    private EnvDTE.DTE _DTE;
    private string _UniqueName;
    public readonly string FullName;
    private IVCProjectResolver _ProjectResolver;
    private readonly IVsSolution _Solution;

    public DteProjectLocator(IVCProjectResolver projectResolver, IVsSolution solution, EnvDTE.Project project)
    {
        _Solution = solution;
        // The full name and unique name are captured at construction, and later lookups use only
        // the unique name.
        FullName = project.FullName;
        _ProjectResolver = projectResolver;
        _DTE = project.DTE;
        _UniqueName = project.UniqueName;
    }

    public VisualGDB.Interfaces.Plugins.IVCProject GetVcProject()
    {
        return _ProjectResolver.GetVCProject(_DTE.Solution, GetDteProject());
    }

    public EnvDTE.Project GetDteProject()
    {
        IVsHierarchy hierarchy;
        _Solution.GetProjectOfUniqueName(_UniqueName, out hierarchy);
        // Both lookup failures throw an exception naming the unique name instead of returning
        // null.
        if (hierarchy == null)
            throw new Exception("Failed to get IVsProject for " + _UniqueName);

        object extObject;
        hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject);
        EnvDTE.Project project = extObject as EnvDTE.Project;
        if (project == null)
            throw new Exception("Failed to get DTE.Project for " + _UniqueName);
        return project;
    }
}
