/// <summary>
/// The record of one ESP-IDF component of a make-built ESP-IDF project, kept by its target in the
/// code model (CodeModel2.ItemTreeNode.Model): the folder of the component (the one holding its
/// component.mk), whether it is a primary component (one that no executable links), and the
/// public header files found in it.
/// </summary>
internal class ComponentRecord
{
	public FolderInfo ImportingProject;

	/// <summary>
	/// Set for every component when the code model is read, and cleared for the components that
	/// an executable (the application or the bootloader) links.
	/// </summary>
	public bool IsPrimaryComponent;

	/// <summary>
	/// Null until the header scan of the code model update has run for the component.
	/// </summary>
	public ComponentEntry[] Headers;
}
