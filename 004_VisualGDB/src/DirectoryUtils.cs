using System.IO;

/// <summary>
/// Folders that a project's tools make inside the project folder for their own use (the mbed
/// query's dump folder, a configuration's build directory of an mbed program).
/// </summary>
public static class DirectoryUtils
{
	/// <summary>
	/// Gives an existing folder the hidden attribute (the rest of its attributes stay); a folder
	/// that does not exist is left alone.
	/// </summary>
	public static void MarkHidden(string directory)
	{
		var info = new DirectoryInfo(directory);
		if (!info.Exists)
			return;
		info.Attributes |= FileAttributes.Hidden;
	}
}
