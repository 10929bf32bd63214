/// <summary>
/// Chooses a project item for PicoSdkProject keys by target kind, testing Pico SDK build
/// configurations first, then image index entries, then build targets; any other target or key
/// falls back to the base factory.
/// </summary>
internal class ProjectItemFactory : ItemFactoryBase
{
	public override ProjectItem CreateProjectItem(BoardKey key, ExtraTargets target)
	{
		if (key is PicoSdkProject project)
		{
			if (target is BuildModel.BuildConfiguration configuration && PicoSdkProject.IsPicoSdkProject(configuration))
				return new ConfigurationProjectItem(project, configuration);

			if (target is IndexedItems<BoardKey, VisualGDB.CMakeClient.CMakeImageIndex, BuildModel.BuildTarget>.IndexedItem image)
				return new ImageIndexItem(key, image, this);

			if (target is BuildModel.BuildTarget buildTarget)
				return new TargetItem(project, buildTarget);
		}

		return base.CreateProjectItem(key, target);
	}
}
