/// <summary>
/// Tree node for one CMake configuration. The constructor resolves n1 from the configuration's
/// source directory j, falling back to BrowseSettings.h when n1.c is null. Load rebuilds the
/// children from the configuration's targets, grouped by path when GroupTargetsByPaths is set, and
/// the nested BrowseObject shows the name and both directories.
/// </summary>
internal class ProjectSettingsItem : ProjectItemBase
{
	private ProjectModel2.CMakeConfig _Descriptor;

	public ProjectSettingsItem(CMakeProject project, ProjectModel2.CMakeConfig descriptor) : base(project, true)
	{
		n1 = project.p2(descriptor.j);
		if (n1.c == null)
		{
			n1 = BrowseSettings.h;
		}

		f2 = descriptor.e;
		z = ItemStates.b;
		a_2 = IconCatalog.ImageIndex.CMake;
		t1 = IconCatalog.ImageIndex.CMake;
		_Descriptor = descriptor;
		Load(descriptor);
	}

	public override bool Load(object data)
	{
		ProjectModel2.CMakeConfig group = data as ProjectModel2.CMakeConfig;
		if (group == null)
			return false;

		// A configuration rejected by n1.n(group.j) is ignored, and _Descriptor and the existing
		// children stay as they were.
		if (!n1.n(group.j))
			return false;

		_Descriptor = group;
		_Descriptor.div();
		c(p(s1.ProjectItemSettings.GroupTargetsByPaths, _Descriptor.j, group.d, null, null));
		return true;
	}

	public override BrowseObjectProvider GetProperties()
		=> new PropertyContainer(new BrowseObject(this), o, "CMake Project Properties");

	public class BrowseObject
	{
		private readonly ProjectSettingsItem _Item;

		public BrowseObject(ProjectSettingsItem sourceFileItem)
			=> _Item = sourceFileItem;

		public string Name
			=> _Item.o;

		public string Type
			=> "CMake Project";

		public string SourceDirectory
			=> _Item._Descriptor.j;

		public string BuildDirectory
			=> _Item._Descriptor.a;
	}
}
