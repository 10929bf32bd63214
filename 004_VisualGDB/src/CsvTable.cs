using System.Collections.Generic;
using System.IO;

/// <summary>
/// The lines of a text document that the program edits (the partition table's CSV file): read
/// when opened, each change written back to the file.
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
}
