/// <summary>
/// Kinds of thread change that ThreadEventArgs carries: start, exit, group move.
/// </summary>
public enum ThreadEventKind
{
	ThreadCreated,
	ThreadExited,
	ThreadGroupChanged,
}
