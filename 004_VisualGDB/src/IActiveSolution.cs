using ZalmeZa.PortableCrashDumps.CrossPlatformDebuggerAPI.EventsAndContext;

/// <summary>
/// The solution open in the IDE as the trace comment window sees it
/// (IProjectServiceHostFeatures.CurrentActiveSolution): TracepointList holds the comments saved
/// for the events of its recorded trace, null while it has none.
/// </summary>
public interface IActiveSolution
{
	StepCommentStore TracepointList { get; }
}
