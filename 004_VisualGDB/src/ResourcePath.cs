using System.IO;

/// <summary>
/// A data file that ships beside the core (a profile, a rule list), named relative to the
/// install directory.
/// </summary>
public class ResourcePath
{
	public readonly string FileName;

	public ResourcePath(string fileName)
	{
		FileName = fileName;
	}

	public ResourcePath(string[] pathComponents)
		: this(Path.Combine(pathComponents))
	{
	}

	public string FullPath => Path.Combine(AppHost.InstallDirectory, FileName);

	/// <summary>
	/// Writes the file with its default contents when it is missing.
	/// </summary>
	public void CreateFileIfNotExists()
	{
		if (File.Exists(FullPath))
			return;
		Directory.CreateDirectory(Path.GetDirectoryName(FullPath));
		WriteDefaultContents(FullPath);
	}

	protected virtual void WriteDefaultContents(string path)
	{
		File.WriteAllText(path, "");
	}

	/// <summary>
	/// The flags that a compiler profile holds: the whole text of the file, in one line; empty
	/// when the file is missing.
	/// </summary>
	public string GetBuiltinFlags()
	{
		if (!File.Exists(FullPath))
			return "";
		return string.Join(" ", File.ReadAllLines(FullPath)).Trim();
	}

	public override string ToString() => FullPath;
}
