using System.IO;

/// <summary>
/// An example project of an SDK: its name (its path below the examples directory, with '/') and
/// its directory.
/// </summary>
public class SourceEntry
{
	public readonly string Name;
	public readonly string Path;

	public SourceEntry(string name, string path)
	{
		Name = name;
		Path = path;
	}

	/// <summary>
	/// The first line of the example's README.md that is text (no heading, table, link or
	/// markup line); null when there is none.
	/// </summary>
	public string GetDescription()
	{
		string readme = System.IO.Path.Combine(Path, "README.md");
		if (!File.Exists(readme))
			return null;
		foreach (var rawLine in File.ReadAllLines(readme))
		{
			var line = rawLine.Trim();
			if (line == "" || line.StartsWith("#") || line.StartsWith("|") || line.StartsWith("(") || line.StartsWith("<") || line.StartsWith("[") || line.StartsWith("!"))
				continue;
			return line;
		}
		return null;
	}

	public override string ToString() => Name;
}
