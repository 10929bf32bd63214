/// <summary>
/// How a line differs from the version it is compared with, as the editor's line status bar
/// draws it: Idle (unchanged, nothing drawn), Starting (added: a plus), Running (removed: a
/// minus), Paused and Stopped (moved down or up: an arrow), Failed (several kinds at once).
/// </summary>
public enum BuildPhase
{
	Idle,
	Starting,
	Running,
	Paused,
	Stopped,
	Failed,
}
