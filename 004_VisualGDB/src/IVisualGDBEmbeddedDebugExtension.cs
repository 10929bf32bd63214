/// <summary>
/// An embedded debug session (DebugLaunchContext.Host) that brings its own real-time watch feed;
/// null RealTimeWatchDataSource when it uses the session's data channel. Nothing in any part
/// implements it yet.
/// </summary>
internal interface IVisualGDBEmbeddedDebugExtension
{
	ICustomRealTimeWatchDataSource RealTimeWatchDataSource { get; }
}
