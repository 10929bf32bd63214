/// <summary>
/// The "Components" folder of an ELF image in the project tree.
/// </summary>
internal class FolderNodeSource : IIdentifiable
{
	public readonly ElfBuildTarget Target;

	public FolderNodeSource(ElfBuildTarget target)
	{
		Target = target;
	}

	public string UniqueID => Target?.FullPath + ":components";
}
