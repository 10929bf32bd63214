using System.Collections.ObjectModel;

/// <summary>
/// A node of a project tree as the tree shows it: its caption, its icon (closed, and open when it is
/// an expanded folder), and its child nodes.
/// </summary>
public interface AnalysisResult
{
	string Label { get; }
	EnumPair IconPair { get; }
	ObservableCollection<AnalysisResult> Children2 { get; }

	/// <summary>
	/// Set by the IDE's project hierarchy to the item that shows this node.
	/// </summary>
	object Tag { get; set; }

	/// <summary>
	/// The node's context menu and command handling, or null for none.
	/// </summary>
	ICommandHandler Commands { get; }

	/// <summary>
	/// What the property grid shows for the node, or null when it has no properties.
	/// </summary>
	BrowseNode CreateProperties();

	/// <summary>
	/// The node's document as the IDE names it: its path, and whether it is a file on disk or a
	/// node that stands for no file.
	/// </summary>
	DocumentRef GetCanonicalName();

	/// <summary>
	/// What kind of hierarchy item the IDE reports the node as.
	/// </summary>
	ItemType GetItemType();
}
