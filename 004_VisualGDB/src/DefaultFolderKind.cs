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
}
