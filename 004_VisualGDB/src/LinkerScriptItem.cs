/// <summary>
/// The linker script of an embedded executable, as the entry of its "Linker Scripts" category
/// (LinkerScriptCategory): the script's path, the directory it is given relative to and the target
/// that owns it.
/// </summary>
internal class LinkerScriptItem : IIdentifiable
{
	public readonly string Path;
	public readonly string BaseDirectory;
	public readonly ProjectModel2.ProjectTarget Owner;

	public LinkerScriptItem(string path, string baseDirectory, ProjectModel2.ProjectTarget owner)
	{
		Path = path;
		BaseDirectory = baseDirectory;
		Owner = owner;
	}

	public string UniqueID => Path;
}
