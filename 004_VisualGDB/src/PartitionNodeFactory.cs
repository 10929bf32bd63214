/// <summary>
/// Maps project model objects to tree nodes: static-library targets, components, unit tests, the
/// partition table file and partition entries each get a dedicated item. An entry whose record name
/// matches a BuildProject becomes a SpiffsPartitionItem, and any other entry becomes a plain
/// PartitionItem. All other objects fall through to the base factory.
/// </summary>
class PartitionNodeFactory : ProjectItemFactory
{
	public override AnalysisResult CreateItem(CMakeProject project, IIdentifiable item)
	{
		EspIdfCMakeProjectModel model = (EspIdfCMakeProjectModel)project;

		if (item is ProjectModel2.ProjectTarget target)
		{
			if (target.RawModel.type == "STATIC_LIBRARY")
				return new StaticLibraryItem(model, target, false);
		}
		else if (item is ComponentInfo component)
			return new ComponentGroupItem(model, component);
		else if (item is TestSubsystem tests)
			return new UnitTestsItem(model, tests);
		else if (item is PartitionTableFile partitionFile)
			return model.CreateOutputTracker(partitionFile);
		else if (item is PartitionTable.PartitionEntry entry)
		{
			if (entry.Record.Name != null && model.ProjectInfo != null && model.ProjectInfo.Projects.TryGetValue(entry.Record.Name, out BuildProject _))
				return new SpiffsPartitionItem(model, entry);
			return new PartitionItem(model, entry, false);
		}

		return base.CreateItem(project, item);
	}
}
