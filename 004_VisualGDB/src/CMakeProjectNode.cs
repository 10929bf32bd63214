using System;
using VisualGDB.CMakeClient;

internal partial class CMakeProjectNode : FileItemBase
{
	public CMakeProjectNode(CMakeProject cmakeProject, ProjectModel2.CMakeConfig config) : base(cmakeProject, true)
	{
		projectSettings = cmakeProject.GetBrowseSettings(config.i);
		// Settings with no n value fall back to the shared default.
		if (projectSettings.n == null)
			projectSettings = BrowseSettings.k;
		projectPath = config.c;
		sourceType = DefaultFolderKind.f;
		normalIcon = CMakeImageIndex.CMake;
		selectedIcon = CMakeImageIndex.CMake;
		UpdateFilter(config);
	}

	public override bool UpdateFilter(object filter)
	{
		var config = filter as ProjectModel2.CMakeConfig;
		if (config == null)
			return false;
		descriptor = config;
		// The descriptor is stored before this check, so a rejected config still replaces the one
		// the property page reads, but the children are not rebuilt.
		if (!projectSettings.o(config.i))
			return false;
		descriptor.h();
		// Children are rebuilt from the new config each time, grouped by path when the project
		// setting asks for it.
		UpdateChildrenRecursively2(GetFilteredItems(project.ProjectItemSettings.GroupTargetsByPaths, descriptor.i, config.g, null, null));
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

		public string SourceDirectory => _Item.descriptor.i;

		public string BuildDirectory => _Item.descriptor.m;
	}
}
