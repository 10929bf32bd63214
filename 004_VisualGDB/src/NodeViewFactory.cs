/*
 * Maps a backend tree item to the view that displays it by testing the item's runtime type against
 * a fixed sequence of checks. The first check that matches decides the view. When no check
 * matches, the method returns null. The file, group, reference and virtual-folder views receive
 * the factory itself as an argument. CreateView is virtual, so a subclass can extend or replace
 * these mappings.
 */
using VisualGDB.Backend.AdvancedProjectHelpers;

internal class NodeViewFactory
{
	public virtual NodeView CreateView(CMakeProject project, TreeItemBase item)
	{
		// Checks run in order, so an item that matches several types gets the view of the earliest
		// one.
		if (item is ProjectItems<CMakeProject, IconSet.ImageIndex, CMakeModel.BuildTarget>.FileItem fileItem)
			return new FileItemView(project, fileItem, this);
		if (item is ProjectItems<CMakeProject, IconSet.ImageIndex, CMakeModel.BuildTarget>.GroupItem groupItem)
			return new GroupItemView(project, groupItem, this);
		if (item is ProjectItems<CMakeProject, IconSet.ImageIndex, CMakeModel.BuildTarget>.ReferenceItem referenceItem)
			return new ReferenceItemView(project, referenceItem, this);
		if (item is CMakeModel.Subdirectory subdirectory)
			return new SubdirectoryView(project, subdirectory);
		// Build target views are always created with false as the third argument.
		if (item is CMakeModel.BuildTarget target)
			return new BuildTargetView(project, target, false);
		if (item is CMakeModel.FileGroup fileGroup)
			return new FileGroupView(project, fileGroup);
		if (item is CMakeModel.Package package)
			return new PackageView(project, package);
		if (item is CMakeModel.Option option)
			return new OptionView(project, option);
		if (item is CMakeModel.Variable variable)
			return new VariableView(project, variable);
		if (item is CMakeProject.SettingsFileList settingsFiles)
			return new SettingsFileListView(project, settingsFiles);
		if (item is ImportedLibrary importedLibrary)
			return new ImportedLibraryView(project, importedLibrary);
		if (item is GeneratedFilesView.Descriptor generatedFiles)
			return new GeneratedFilesView(project, generatedFiles);
		// The resulting FolderNode scans the directory in its constructor, so creating this view
		// reads the disk.
		if (item is FolderNode.FolderDescriptor folder)
			return new FolderNode(project, folder);
		if (item is VirtualSourceFolder.BackendObject<CMakeProject, IconSet.ImageIndex, CMakeModel.BuildTarget> virtualFolder)
			return new VirtualFolderView(project, virtualFolder, this);
		if (item is CMakeModel.Utility utility)
			return new UtilityView(project, utility);

		// Items of any unlisted type produce null rather than an exception.
		return null;
	}
}
