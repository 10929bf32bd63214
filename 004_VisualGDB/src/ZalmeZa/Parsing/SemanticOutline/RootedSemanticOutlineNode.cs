using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// An outline node placed in its tree: it knows its parent, its index among its siblings and
	/// the outline it belongs to (null for a node made outside any outline), so that it can be
	/// found again by reference.
	/// </summary>
	public class RootedSemanticOutlineNode
	{
		public readonly RootedSemanticOutlineNode Parent;
		public readonly ISemanticOutlineNode InnerNode;
		public readonly WrappedSemanticOutline OptionalOutline;
		public readonly int Index;

		/// <summary>
		/// The code annotation shown for this node, set by whoever creates it.
		/// </summary>
		public object AttachedAnnotation;

		RootedOutlineNodeCollection _ChildNodes;

		public RootedSemanticOutlineNode(RootedSemanticOutlineNode parent, ISemanticOutlineNode innerNode, WrappedSemanticOutline outline, int index)
		{
			Parent = parent;
			InnerNode = innerNode;
			OptionalOutline = outline;
			Index = index;
		}

		public SemanticOutlineNodeFlags Flags => InnerNode.Flags;
		public SourceRange EntireRange => InnerNode.EntireRange;
		public SourceCoordinates PrimaryLocation => InnerNode.PrimaryLocation;
		/// <summary>
		/// The symbol icon of the inner node; Unknown when its icon is of another kind.
		/// </summary>
		public GeneralizedSymbolType Icon => InnerNode.Icon is GeneralizedSymbolType icon ? icon : GeneralizedSymbolType.Unknown;
		public LocalVisitableNodeName Name => InnerNode.Name;

		public RootedOutlineNodeCollection ChildNodes => _ChildNodes ?? (_ChildNodes = new RootedOutlineNodeCollection(this, InnerNode.ChildNodes, OptionalOutline));

		/// <summary>
		/// The scope editor of the node (ISemanticOutlineNode.CreateScopeEditor); null when its
		/// quoting cannot be adjusted.
		/// </summary>
		public OptionItemBase CreateScopeEditor() => InnerNode.CreateScopeEditor();

		/// <summary>
		/// The reference that LookupNode resolves to this node in this or a later outline.
		/// </summary>
		public VisitableNodeReference ToLookup()
		{
			var path = new List<LocalVisitableNodeName>();
			for (var node = this; node != null; node = node.Parent)
				path.Add(node.Name);
			path.Reverse();
			return new VisitableNodeReference(path.ToArray());
		}

		public override string ToString()
		{
			return InnerNode?.ToString();
		}
	}
}
