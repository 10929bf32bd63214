/// <summary>
/// One node of a memory dump (MemoryDumpSerializer): the data its Descriptor says, then its
/// children, read from the node's address.
/// </summary>
public class DumpNode
{
	public string Name;
	public TraceDetails Descriptor;
	public DumpNode[] Children;
	/// <summary>
	/// The traced value the node was made from (its ID, type, view); null for a plain dump node.
	/// </summary>
	public ITracedValue Node;

	public override string ToString() => Name;
}
