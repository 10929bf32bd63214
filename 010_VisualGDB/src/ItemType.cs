/// <summary>
/// What a project-tree node stands for, as the IDE's project hierarchy reports it (each kind maps
/// to one of the shell's item type GUIDs: files and system items to physical files, directories
/// to physical folders, virtual directories to virtual folders).
/// </summary>
public enum ItemType
{
	File,
	System,
	Directory,
	VirtualDirectory,
	SubProject,
	SavedSearch,
}
