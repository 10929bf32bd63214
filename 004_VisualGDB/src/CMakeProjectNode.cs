using System;
using VisualGDB.CMakeClient;

internal partial class CMakeProjectNode : FileItemBase
{
	/// <summary>
	/// The CMake project (of one configuration) that the node shows.
	/// </summary>
	ProjectModel2.CMakeConfig descriptor;

	public CMakeProjectNode(CMakeProject cmakeProject, ProjectModel2.CMakeConfig config) : base(cmakeProject, true)
	{
		Path2 = cmakeProject.GetBrowseSettings(config.SourceDirectory);
		// A project with no source directory is named by its ID instead.
		if (Path2.Path == null)
			Path2 = new BrowseSettings(config.UniqueID);
		ShortName = config.Name;
		Style = DefaultFolderKind.Project;
		IconIndex = CMakeImageIndex.CMake;
		overlayIconIndex = CMakeImageIndex.CMake;
		descriptor = config;
		UpdateFilter(config);
	}

	public override bool UpdateFilter(object filter)
	{
		var config = filter as ProjectModel2.CMakeConfig;
		if (config == null)
			return false;
		// A config of another source directory is rejected and leaves the node as it was.
		if (!Path2.Matches(config.SourceDirectory))
			return false;
		descriptor = config;
		descriptor.AssignArtifactDirectories();
		// Children are rebuilt from the new config each time, grouped by path when the project
		// setting asks for it.
		UpdateChildrenRecursively2(GetFilteredItems(project.ProjectItemSettings.GroupTargetsByPaths, descriptor.SourceDirectory, config.VisibleTargets, null, null));
		return true;
	}

	public override BrowseNode CreateProperties()
	{
		return new PropertyBag(new BrowseObject(this), Label, "CMake Project Properties");
	}

	public class BrowseObject
	{
		readonly CMakeProjectNode _Item;

		public BrowseObject(CMakeProjectNode sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Name => _Item.Label;

		public string Type => "CMake Project";

		public string SourceDirectory => _Item.descriptor.SourceDirectory;

		public string BuildDirectory => _Item.descriptor.BuildDirectory;
	}
}
