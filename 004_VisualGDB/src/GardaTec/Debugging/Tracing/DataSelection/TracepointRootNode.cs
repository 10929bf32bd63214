namespace GardaTec.Debugging.Tracing.DataSelection
{
	/// <summary>
	/// A node of the traced data selection tree; the top-level node's SubItems are the rows shown.
	/// </summary>
	public class TracepointRootNode : TreeNodeBase3<TracepointRootNode>
	{
		public TracepointRootNode(string name = null) : base(name)
		{
		}

		public IObservableList<TracepointRootNode> SubItems => Children;
	}
}
