/// <summary>
/// Makes the tree nodes of an embedded project: each item of the tree is handed to the project's
/// CreateNodeFor, which knows the node classes of its kind of project.
/// </summary>
internal class NullSettingsSerializer : IProjectAnalyzer<BuildSystemBase>
{
	public AnalysisResult Analyze(BuildSystemBase project, IIdentifiable identity)
	{
		return project.CreateNodeFor(identity, this);
	}
}
