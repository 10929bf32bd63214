using System.Collections.Generic;
using System.IO;

/// <summary>
/// The lines of a text document that the program edits (the partition table's CSV file, the CMake
/// preset files): read when opened; a line set or inserted is written back to the file at once,
/// lines replaced as a block when UpdateFileOnDisk is called.
/// </summary>
public class CsvTable
{
	readonly string path;
	readonly List<string> lines;

	public CsvTable(string path)
	{
		this.path = path;
		lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
	}

	public string[] GetLines() => lines.ToArray();

	public void SetLine(int index, string text)
	{
		lines[index] = text;
		File.WriteAllLines(path, lines);
	}

	/// <summary>
	/// -1 appends the line at the end.
	/// </summary>
	public void InsertLine(int index, string text)
	{
		lines.Insert(index < 0 ? lines.Count : index, text);
		File.WriteAllLines(path, lines);
	}

	public string[] GetFileContents() => lines.ToArray();

	/// <summary>
	/// Replaces count lines from index on with the new lines.
	/// </summary>
	public void ReplaceText(int index, int count, string[] newLines)
	{
		lines.RemoveRange(index, count);
		lines.InsertRange(index, newLines);
	}

	public void UpdateFileOnDisk()
	{
		File.WriteAllLines(path, lines);
	}
}
