using System;
using ZalmeZa.Documents;

/// <summary>
/// An open document was renamed: its path before (OldPath) and after (Path).
/// </summary>
public class FilePathEventArgs : EventArgs
{
	public readonly DocumentPath OldPath;
	public readonly DocumentPath Path;

	public FilePathEventArgs(DocumentPath oldPath, DocumentPath path)
	{
		OldPath = oldPath;
		Path = path;
	}
}
