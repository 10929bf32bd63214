using VisualGDB.Backend.AdvancedProjectHelpers;

internal interface IProjectWriter<TargetType>
{
	void AddSource(TargetType target, SourceItem source);
	/// <summary>
	/// Options default to FolderAddOptions.Default when omitted.
	/// </summary>
	void AddSourceFolders(TargetType target, ComponentEntry[] entries, FolderLayout layout, VirtualSourceFolder folder, FolderAddOptions options = FolderAddOptions.Default);
}
