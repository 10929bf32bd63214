using VisualGDB.Interfaces.Plugins;

/// <summary>
/// What a subsystem applies its edited settings to (IBuildSettingsProvider.ApplyState): the
/// project context, the project file, the open edit of the project's file list, and the
/// configuration ("Name|Platform") being edited; a null configuration stands for the active one.
/// </summary>
internal class BuildManager
{
	public PathSegments Context;
	public BuildTarget3 Target;
	public IProjectEditContext EditContext;
	public string Configuration;

	/// <summary>
	/// Adds the files (relative to the project directory) to the project's file list; null adds
	/// none.
	/// </summary>
	public void AddFiles(string[] files)
	{
		if (files == null)
			return;
		foreach (string file in files)
			EditContext.AddFile(file);
	}

	/// <summary>
	/// Hands the test framework that the build settings chose to the project subsystem of the
	/// configuration: an embedded project keeps it in its profile, which is saved here; a null
	/// choice, or a project subsystem that keeps no test framework, changes nothing.
	/// </summary>
	public void SetBuildInfo(ProjectBuildInfo info)
	{
		if (info == null)
			return;
		var project = (Context as ProjectConfiguration)?.GetSubsystemData(SubsystemKind.Project);
		if (project is VisualGDB.Backend.Subsystems.Project.EmbeddedFrameworkTool)
			project.ApplyState(this, new VisualGDB.Backend.Subsystems.Project.EmbeddedFrameworkChanges { BuildInfo = info });
	}
}
