using ZalmeZa.Documents;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// A parsed outline with its nodes placed in a tree, so that nodes can be found by reference
	/// and turned into scopes.
	/// </summary>
	public class WrappedSemanticOutline
	{
		public readonly IReconstructedSemanticOutline Outline;
		public readonly RootedOutlineNodeCollection TopLevelNodes;

		WrappedSemanticOutline(IReconstructedSemanticOutline outline)
		{
			Outline = outline;
			TopLevelNodes = new RootedOutlineNodeCollection(null, outline.TopLevelNodes, this);
		}

		/// <summary>
		/// The edit generation of the document that the outline was made for (0 when it is not
		/// known).
		/// </summary>
		public int EditGeneration => (Outline as DocumentWrapper)?.EditGeneration ?? 0;

		/// <summary>
		/// Null for a null outline.
		/// </summary>
		public static WrappedSemanticOutline Wrap(IReconstructedSemanticOutline outline)
		{
			return outline == null ? null : new WrappedSemanticOutline(outline);
		}

		/// <summary>
		/// Follows the reference's names from the top level down; null when a name is no longer
		/// there or the reference is invalid.
		/// </summary>
		public RootedSemanticOutlineNode LookupNode(VisitableNodeReference reference)
		{
			if (!reference.IsValid)
				return null;

			RootedSemanticOutlineNode node = null;
			foreach (var name in reference.Path)
			{
				node = (node == null ? TopLevelNodes : node.ChildNodes).Find(name);
				if (node == null)
					return null;
			}
			return node;
		}

		/// <summary>
		/// A scope for one node of the file at path; a null node makes the scope the whole file.
		/// </summary>
		public static OutlineScope MakeScope(RootedSemanticOutlineNode node, DocumentPath path)
		{
			return new OutlineScope(path, node);
		}
	}
}
