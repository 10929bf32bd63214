/// <summary>
/// A library candidate of an mbed program: a .lib or .bld reference file in the program folder (by
/// its name without the extension), or a folder given by path (the shared mbed OS checkout).
/// </summary>
internal class BuildFileEntry
{
	public string Name;
	public string FilePath;

	/// <summary>
	/// The lower-case extension of a reference file.
	/// </summary>
	public string Extension;

	/// <summary>
	/// True for a reference file, false for a folder.
	/// </summary>
	public bool IsFile;
}
