using System.Collections.Generic;

/// <summary>
/// An mbed library of the project: a folder referenced by a .lib/.bld file in the project folder
/// (or an external framework folder), with the headers found under it.
/// </summary>
internal class LibrarySource : LibrarySourceBase
{
	/// <summary>
	/// The .lib or .bld file that references the library; null for a library that no such file
	/// brought in (it cannot be updated or removed).
	/// </summary>
	public string ReferenceFile;

	/// <summary>
	/// The full path of an external framework library's folder.
	/// </summary>
	public string LibraryDirectory;

	/// <summary>
	/// The library's headers, relative to its base folder.
	/// </summary>
	public readonly List<ComponentEntry> Headers = new List<ComponentEntry>();

	public LibrarySource(FolderInfo baseFolder)
		: base(baseFolder)
	{
	}

	public override CodeModel2.ItemTreeNode[] Children => new CodeModel2.ItemTreeNode[0];
}
