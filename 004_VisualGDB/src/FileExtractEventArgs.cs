using System;

/// <summary>
/// An archive entry whose target path is too long to be written; a handler sets Skip to leave it
/// out.
/// </summary>
public class FileExtractEventArgs : EventArgs
{
	public readonly string Path;
	public bool Skip;

	public FileExtractEventArgs(string path)
	{
		Path = path;
	}
}
