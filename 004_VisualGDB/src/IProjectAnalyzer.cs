/// <summary>
/// Internal generic contract that analyzes a project of the given type for an IIdentifiable
/// identity and returns an AnalysisResult.
/// </summary>
internal interface IProjectAnalyzer<_ProjectType>
{
	AnalysisResult Analyze(_ProjectType project, IIdentifiable identity);
}
