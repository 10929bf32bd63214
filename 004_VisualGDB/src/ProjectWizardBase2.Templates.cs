using BSPEngine;
using VisualGDB.Interfaces.Plugins;

public abstract partial class ProjectWizardBase2
{
	/// <summary>
	/// Adds a template's Solution Explorer folders to the new project: the files of each folder
	/// (paths relative to the project directory) go into a folder of the same name, subfolders
	/// likewise; nothing is added for a template without folders.
	/// </summary>
	protected static void CopyVirtualFoldersToVSProject(IProjectFolderEditContext folder, VirtualSourceDir source)
	{
		if (source == null)
			return;
		foreach (var file in source.Files ?? new string[0])
			folder.AddFile(file);
		foreach (var subdir in source.Subdirs ?? new VirtualSourceDir[0])
			CopyVirtualFoldersToVSProject(folder.AddFolder(subdir.Name), subdir);
	}
}
