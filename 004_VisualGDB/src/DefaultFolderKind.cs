/// <summary>
/// What kind of item a project tree node shows, which decides the commands and drag-and-drop
/// moves that apply to it.
/// </summary>
public enum DefaultFolderKind
{
	None,
	Folder,
	File,
	Filter,
	Generated,
	/// <summary>
	/// A project's root node.
	/// </summary>
	Project,
	/// <summary>
	/// A build target of a project.
	/// </summary>
	Target,
	/// <summary>
	/// A target's reference to another target or library.
	/// </summary>
	Reference,
	/// <summary>
	/// A virtual folder of a target (a group of its sources kept in the project's settings only).
	/// </summary>
	VirtualFolder,
}
