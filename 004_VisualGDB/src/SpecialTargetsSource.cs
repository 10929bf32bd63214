/// <summary>
/// The folder of the images built along with an ELF image (its bootloader, the DCT images) in the
/// project tree.
/// </summary>
internal class SpecialTargetsSource : IIdentifiable
{
	public readonly ElfBuildTarget Target;

	public SpecialTargetsSource(ElfBuildTarget target)
	{
		Target = target;
	}

	public string UniqueID => Target?.FullPath + ":targets";
}
