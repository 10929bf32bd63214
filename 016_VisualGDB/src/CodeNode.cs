using System;

/// <summary>
/// A node of the code map as the code-map commands see it: the entity it stands for and how it
/// is shown (CodeMapNode keeps these in the graph node's properties).
/// </summary>
interface CodeNode
{
	/// <summary>
	/// The language service that made the node; the commands act only on their own nodes.
	/// </summary>
	Guid LanguageId { get; }

	/// <summary>
	/// The name shown on the node.
	/// </summary>
	string Label { get; set; }

	/// <summary>
	/// The qualified name, kept when the label shows the name without its scope.
	/// </summary>
	string Description { set; }

	NodeKind NodeCategory { get; set; }

	/// <summary>
	/// The entity's ID that the node was created with.
	/// </summary>
	string NodeId { get; }

	/// <summary>
	/// The entity's symbol name ("???" for a named entity whose name is empty).
	/// </summary>
	string QueryPath { get; set; }
}
