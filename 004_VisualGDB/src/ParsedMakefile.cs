using System.Collections.Generic;
using System.Xml;

/// <summary>
/// A Visual C++ project file (.vcxproj or the older .vcproj) read for one configuration and
/// platform: the files it lists, and those its configuration excludes from the build.
/// </summary>
internal abstract class ParsedMakefile
{
	public readonly string ProjectFile;
	protected readonly string Configuration;
	protected readonly string Platform;
	protected readonly XmlDocument Document;

	protected ParsedMakefile(string projectFile, string configuration, string platform)
	{
		ProjectFile = projectFile;
		Configuration = configuration;
		Platform = platform;
		Document = new XmlDocument();
		// A null resolver stops the loader from fetching any DTD or external entity named in the
		// project file.
		Document.XmlResolver = null;
		Document.Load(projectFile);
	}

	/// <summary>
	/// Adds the paths of the project's files as the project file gives them (relative to its
	/// directory); an excluded file is in both lists.
	/// </summary>
	protected abstract void CollectFiles(List<string> files, List<string> excludedFiles);

	public List<string> GetSourceAndLibFiles(out List<string> excludedFiles)
	{
		var files = new List<string>();
		excludedFiles = new List<string>();
		CollectFiles(files, excludedFiles);
		return files;
	}
}
