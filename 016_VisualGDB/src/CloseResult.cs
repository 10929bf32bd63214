/// <summary>
/// What closing an editor document did (DebugIntegration.CloseDocument): it was not open, its
/// window closed, or the window refused to close (the user cancelled saving it).
/// </summary>
public enum CloseResult
{
	NotOpen,
	Closed,
	Failed,
}
