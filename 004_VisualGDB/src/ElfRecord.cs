/// <summary>
/// The code-model source of an ELF image built from components: the components linked into it,
/// the one that holds the application, and the other images built with it (the bootloader and
/// the DCT images); for a make-built ESP-IDF project also the folder of its primary Makefile.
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

	/// <summary>
	/// The folder of the project's primary Makefile (make-built ESP-IDF projects), whose
	/// EXTRA_COMPONENT_DIRS and SRCDIRS list the project's components.
	/// </summary>
	public FolderInfo MakefileDir;

	/// <summary>
	/// The project-level files shown with the image (the Makefile and the sdkconfig file).
	/// </summary>
	public ComponentEntry[] ProjectFiles;

	public CodeModel2.ItemTreeNode[] Children => Components;

	public CodeModel2.ItemTreeNode FindItem(CodeModel2.ItemQuery query)
	{
		return null;
	}
}
