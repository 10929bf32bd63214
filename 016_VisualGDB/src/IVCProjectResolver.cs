/// <summary>
/// Gives the VC++ project model of a project of the solution.
/// </summary>
internal interface IVCProjectResolver
{
	VisualGDB.Interfaces.Plugins.IVCProject GetVCProject(EnvDTE.Solution solution, EnvDTE.Project project);
}
