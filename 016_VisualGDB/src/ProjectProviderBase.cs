using EnvDTE;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// Creates IDE projects of one kind from a template and wraps them as IVCProject.
/// </summary>
public interface ProjectProviderBase
{
	string ProjectExtension { get; }

	IVCProject CreateProject(Solution solution, string destination, string projectName, string vsInstallDir, bool exclusive, PlaceholderType2 options);
}
