/// <summary>
/// The stack frame and thread that the IDE's debugger has selected (DebugIntegration.FrameAndThread,
/// read from the engine's "frame:thread" reply); both are -1 outside break mode.
/// </summary>
public struct FrameAndThread
{
	public int FrameLevel;
	public int ThreadID;
}
