using VisualGDB.CMakeClient;

/// <summary>
/// The tree node of an embedded executable's linker script (a LinkerScriptItem under its
/// "Linker Scripts" category): shown by its file name, opened as a file, with its path and the
/// directory it is given relative to as properties.
/// </summary>
internal class LinkerScriptNode : FileItemBase, ITargetHolder<ProjectModel2.ProjectTarget>
{
	public LinkerScriptItem Script { get; private set; }

	public LinkerScriptNode(BspCMakeProject project, LinkerScriptItem script) : base(project, false)
	{
		Script = script;
		UpdateFilter(script);
		IconIndex = CMakeImageIndex.Script;
	}

	public ProjectModel2.ProjectTarget Value2 => Script.Owner;

	public override bool UpdateFilter(object obj)
	{
		if (obj is LinkerScriptItem script)
		{
			Script = script;
			Path2 = new BrowseSettings(script.Path, NativePath.GetFullPathOrThrow(script.Path), false);
			ShortName = System.IO.Path.GetFileName(script.Path);
			return true;
		}
		return false;
	}

	public override bool IsExpandable()
	{
		return false;
	}

	public override BrowseNode CreateProperties()
	{
		return new PropertyBag(new BrowseObject(this), Label, "Linker Script Properties");
	}

	public class BrowseObject
	{
		private readonly LinkerScriptNode _Item;

		public BrowseObject(LinkerScriptNode item) { _Item = item; }
		public string Path => _Item.Script?.Path;
		public string BaseDirectory => _Item.Script?.BaseDirectory;
	}
}
