namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// The children of one outline node (or the top-level nodes of an outline), each placed under
	/// its parent.
	/// </summary>
	public class RootedOutlineNodeCollection
	{
		public readonly RootedSemanticOutlineNode[] AllNodes;

		public RootedOutlineNodeCollection(RootedSemanticOutlineNode parent, ISemanticOutlineNode[] nodes, WrappedSemanticOutline outline)
		{
			nodes = nodes ?? new ISemanticOutlineNode[0];
			AllNodes = new RootedSemanticOutlineNode[nodes.Length];
			for (int i = 0; i < nodes.Length; i++)
				AllNodes[i] = new RootedSemanticOutlineNode(parent, nodes[i], outline, i);
		}

		public bool HasNodes => AllNodes.Length > 0;

		/// <summary>
		/// The first node with this name; null when there is none.
		/// </summary>
		public RootedSemanticOutlineNode Find(LocalVisitableNodeName name)
		{
			foreach (var node in AllNodes)
			{
				if (node.Name.Equals(name))
					return node;
			}
			return null;
		}
	}
}
