using System;
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// One node of a file's semantic outline (a namespace, class, function, #define...), as a
	/// language parser builds it.
	/// </summary>
	public interface ISemanticOutlineNode
	{
		LocalVisitableNodeName Name { get; }
		string DisplayName { get; }
		Enum Icon { get; }
		SemanticOutlineNodeFlags Flags { get; }

		/// <summary>
		/// The whole text of the node, comments and body included; an invalid range for a node
		/// that stands for no text.
		/// </summary>
		SourceRange EntireRange { get; }

		/// <summary>
		/// Where navigating to the node goes, such as its name.
		/// </summary>
		SourceCoordinates PrimaryLocation { get; }

		ISemanticOutlineNode[] ChildNodes { get; }

		/// <summary>
		/// The maker of the editor of how the node is quoted in an AI request (its scope editor);
		/// null for a node whose quoting cannot be adjusted.
		/// </summary>
		OptionItemBase CreateScopeEditor();
	}
}
