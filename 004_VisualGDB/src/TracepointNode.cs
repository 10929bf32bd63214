/// <summary>
/// A tracepoint as its source resolves it (ITracepointDescriptor.Resolve, ITracepointProvider.Build):
/// what the tracepoint list shows of it (ITracepointInfo) and the physical tracepoints it stands
/// for. TracepointController binds each child; a node without children is one physical
/// tracepoint itself.
/// </summary>
public interface TracepointNode : ITracepointInfo
{
	TracepointNode[] Children { get; }
}
