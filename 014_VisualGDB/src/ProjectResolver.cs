/*
 * Keeps a project's unique name and automation root, so the DTE Project and its VC project can be
 * looked up again from the solution each time they are needed. GetDteProject resolves the
 * hierarchy by unique name and reads the root's automation object, and GetVcProject hands that
 * Project to the package. Either lookup throws when the project cannot be found.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.Interfaces.Plugins;

class ProjectResolver
{
	private DTE _Host;
	private string _ProjectUniqueName;
	public readonly string ProjectFullName;
	private ProjectProviderBase _Package;
	private readonly IVsSolution _Solution;

	public IVCProject GetVcProject()
	{
		return _Package.GetVCProject(_Host.Solution, GetDteProject());
	}

	public Project GetDteProject()
	{
		IVsHierarchy pHier;
		_Solution.GetProjectOfUniqueName(_ProjectUniqueName, out pHier);
		// A unique name the solution no longer knows leaves pHier null, which is reported as an
		// exception.
		if (pHier == null)
			throw new Exception("Failed to get IVsProject for " + _ProjectUniqueName);

		object pVarValue;
		// The root item's automation object is expected to be an EnvDTE Project; anything else is
		// also an exception.
		pHier.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out pVarValue);

		Project project = pVarValue as Project;
		if (project == null)
			throw new Exception("Failed to get DTE.Project for " + _ProjectUniqueName);

		return project;
	}

	public ProjectResolver(ProjectProviderBase package, IVsSolution solution, Project project)
	{
		_Solution = solution;
		ProjectFullName = project.FullName;
		_Package = package;
		_Host = project.DTE;
		_ProjectUniqueName = project.UniqueName;
	}
}
