/// <summary>
/// What the code-model query of a make-built ESP-IDF project found (the dry run of its make
/// build): besides the code model and its primary executable, the ESP-IDF checkout it was built
/// with, the folders that its components are searched in, and the source folders of the components
/// added in the project tree since the project was last loaded, and what programming the device
/// writes.
/// </summary>
internal class EspIdfGroup : ProjectAnalysisResult
{
	/// <summary>
	/// The ESP-IDF checkout (IDF_PATH) that the build used.
	/// </summary>
	public FolderInfo IdfRoot;

	/// <summary>
	/// The folders (other than the project's own) that hold components: ESP-IDF's components folder.
	/// </summary>
	public string[] ExtraComponentDirectories;

	public string[] KnownSourceFiles;

	/// <summary>
	/// The first source file of the main component (libmain) of the primary executable.
	/// </summary>
	public ComponentEntry MainSourceFile;

	/// <summary>
	/// The images and options that programming the device writes, or null when the build named none.
	/// </summary>
	public EspIdfFlashArguments FlashArguments;
}
