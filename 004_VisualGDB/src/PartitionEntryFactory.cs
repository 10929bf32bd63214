/// <summary>
/// Picks the page node that shows a tree item: static-library build targets, target references,
/// unit tests, the partition table and partition entries. An entry whose label matches a folder of
/// the project target gets the SPIFFS page. Anything unmatched, including other build target types,
/// falls through to the base provider.
/// </summary>
class PartitionEntryFactory : ServiceProvider
{
	public override IItemNode CreateEntryPage(ProjectHost host, TreeItem item)
	{
		var project = (ProjectContext)host;

		if (item is CodeModel.BuildTarget target)
		{
			if (target.Model.type == "STATIC_LIBRARY")
				return new LibraryTargetPage(project, target, false);
		}
		else if (item is TargetReference reference)
			return new TargetReferencePage(project, reference);
		else if (item is UnitTestInfo testInfo)
			return new UnitTestPage(project, testInfo);
		else if (item is PartitionTableInfo table)
			return project.CreatePartitionTablePage(table);
		else if (item is PartitionTable.PartitionEntry entry)
		{
			if (entry.Row.Label != null && project.Target != null && project.Target.Folders.TryGetValue(entry.Row.Label, out _))
				return new SpiffsPartitionPage(project, entry);
			return new PartitionEntryPage(project, entry, false);
		}

		return base.CreateEntryPage(host, item);
	}
}
