/// <summary>
/// The code-model source of an ELF image built from components: the components linked into it,
/// the one that holds the application, and the other images built with it (the bootloader and
/// the DCT images).
/// </summary>
internal class ElfRecord : CodeModel2.ComponentSource
{
	public CodeModel2.ItemTreeNode[] Components;

	/// <summary>
	/// The component that holds the application's own sources, or null when none was recognised.
	/// </summary>
	public CodeModel2.ItemTreeNode MainComponent;

	public CodeModel2.ItemTreeNode Bootloader;

	public CodeModel2.ItemTreeNode[] DctImages;

	public CodeModel2.ItemTreeNode[] Children => Components;

	public CodeModel2.ItemTreeNode FindItem(CodeModel2.ItemQuery query)
	{
		return null;
	}
}
