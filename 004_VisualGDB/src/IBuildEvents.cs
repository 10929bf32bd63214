using ZalmeZa.Building;

/// <summary>
/// Receives what the build log parser makes of a build: the log lines, the messages and the
/// scopes they belong to.
/// </summary>
public interface IBuildEvents
{
	IPendingMessage CreatePendingMessage(ILifetimeHandle scope);
	ILifetimeHandle CreateBuildScope(LinkerCommand command);
	void StoreLogLine(LogLine line);
	void OnBuildCompleted(VirtualProjectBuildType buildType, bool succeeded);
}
