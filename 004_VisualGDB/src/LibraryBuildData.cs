using System.Collections.Generic;

/// <summary>
/// The code-model source of an mbed target (the application built by mbed): its headers, the
/// libraries built into it and the libraries whose removal is still running.
/// </summary>
internal class LibraryBuildData : LibrarySourceBase
{
	public ComponentEntry[] HeaderFiles;

	public readonly List<CodeModel2.ItemTreeNode> Libraries = new List<CodeModel2.ItemTreeNode>();

	/// <summary>
	/// The names of the libraries being removed; the tree hides them until mbed has finished.
	/// </summary>
	public string[] LibrariesToRemove;

	public LibraryBuildData(FolderInfo baseFolder)
		: base(baseFolder)
	{
	}

	/// <summary>
	/// The libraries built into the target, less those being removed.
	/// </summary>
	public override CodeModel2.ItemTreeNode[] Children
	{
		get
		{
			var result = new List<CodeModel2.ItemTreeNode>();
			foreach (var library in Libraries)
			{
				var reference = (library.Source as LibrarySource)?.ReferenceFile;
				if (reference != null && LibrariesToRemove != null && System.Array.IndexOf(LibrariesToRemove, System.IO.Path.GetFileNameWithoutExtension(reference)) != -1)
					continue;
				result.Add(library);
			}
			return result.ToArray();
		}
	}
}
