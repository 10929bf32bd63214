/// <summary>
/// A project node that also exposes its build-step artifacts and a diagnostics sink.
/// </summary>
public interface IArtifactSource : IProjectNode2
{
	IBuildStep[] Artifacts { get; }
	IOutputSink Diagnostics { get; }
}
