using System.Collections.Generic;

/// <summary>
/// The code-model source of an mbed target or library: the folder its sources lie under and the
/// unit tests found in that folder (each with the test binary built for it).
/// </summary>
internal abstract class LibrarySourceBase : CodeModel2.ComponentSource
{
	/// <summary>
	/// The folder the target's or library's paths are relative to; tests whose path lies below it
	/// belong to it.
	/// </summary>
	public readonly FolderInfo BaseFolder;

	public List<ProjectEntry3> TestCases;

	protected LibrarySourceBase(FolderInfo baseFolder)
	{
		BaseFolder = baseFolder;
	}

	public abstract CodeModel2.ItemTreeNode[] Children { get; }

	public CodeModel2.ItemTreeNode FindItem(CodeModel2.ItemQuery query)
	{
		return null;
	}
}
