using System.Collections.Generic;

namespace GardaTec.Debugging.Tracing.ToolWindows.Models.BackingData
{
	/// <summary>
	/// Where a walk over the tracepoint tree starts: one node (with everything under it) or the
	/// top-level nodes of the list.
	/// </summary>
	public class RootNodeSource<TNode> where TNode : class
	{
		public readonly IEnumerable<TNode> Roots;

		public RootNodeSource(TNode node)
		{
			Roots = new[] { node };
		}

		public RootNodeSource(IEnumerable<TNode> roots)
		{
			Roots = roots;
		}
	}
}
