using System.Collections.Generic;

/// <summary>
/// Collects the directories that the build subsystem registers for one purpose
/// (BuildSubsystemBase.RegisterBuildDirectories): the directories that the relative paths in the
/// output of a build tool (Translator, the tool's message parser) or that the user's paths
/// (PathCategories.UserPaths) are relative to, written with the project's variables.
/// </summary>
internal class BuildDirectoryRegistry
{
	public readonly PathCategories Category;
	/// <summary>
	/// The message parser whose output is resolved (Build category); null otherwise.
	/// </summary>
	public readonly IPathTranslator Translator;
	public readonly List<string> Directories = new List<string>();

	public BuildDirectoryRegistry(PathCategories category, IPathTranslator translator)
	{
		Category = category;
		Translator = translator;
	}

	/// <summary>
	/// Adds a directory after the ones registered so far, or before them with prepend.
	/// </summary>
	public void Add(string directory, bool prepend)
	{
		if (string.IsNullOrEmpty(directory) || Directories.Contains(directory))
			return;
		if (prepend)
			Directories.Insert(0, directory);
		else
			Directories.Add(directory);
	}
}
