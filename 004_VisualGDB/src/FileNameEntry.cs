/// <summary>
/// An entry of a line table's file or directory list: a name and the index of its directory
/// (-1 when the entry names none).
/// </summary>
public struct FileNameEntry
{
	public int DirectoryIndex;
	public string Name;

	public FileNameEntry(int directoryIndex, string name)
	{
		DirectoryIndex = directoryIndex;
		Name = name;
	}

	public override string ToString()
	{
		return string.Format("{0} (dir #{1})", Name, DirectoryIndex);
	}
}
