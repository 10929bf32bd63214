/// <summary>
/// The details of a stack frame that the call stack view shows in its optional columns: the
/// frame's own stack size and the size of the stack up to it.
/// </summary>
[System.Flags]
public enum FrameDetailFlags
{
	None = 0,
	Size = 1,
	AccumulatedSize = 2,
}
