using System.Collections.Generic;
using System.IO;
using Dravidor.GUI.Portable.ModelHelpers;

/// <summary>
/// The example projects of an ESP-IDF (or ESP-ADF) checkout: the directories below its examples
/// directory whose CMakeLists.txt makes an ESP-IDF project (includes project.cmake).
/// </summary>
public class ProjectSource : IEnableBase
{
	readonly string _ExamplesDirectory;
	readonly bool _Recursive;

	/// <summary>
	/// Without recursion only the direct subdirectories of the examples directory are looked at.
	/// </summary>
	public ProjectSource(string sdkDirectory, bool recursive)
	{
		_ExamplesDirectory = Path.Combine(sdkDirectory, "examples");
		_Recursive = recursive;
	}

	public string Caption => "No examples found in " + _ExamplesDirectory;

	public SourceEntry[] LoadExamples()
	{
		var result = new List<SourceEntry>();
		if (Directory.Exists(_ExamplesDirectory))
			Collect(_ExamplesDirectory, "", result);
		return result.ToArray();
	}

	void Collect(string directory, string prefix, List<SourceEntry> result)
	{
		foreach (var dir in Directory.GetDirectories(directory))
		{
			string name = prefix + Path.GetFileName(dir);
			if (IsProject(dir))
				result.Add(new SourceEntry(name, dir));
			else if (_Recursive)
				Collect(dir, name + "/", result);
		}
	}

	static bool IsProject(string dir)
	{
		string cmakeLists = Path.Combine(dir, "CMakeLists.txt");
		return File.Exists(cmakeLists) && File.ReadAllText(cmakeLists).Contains("project.cmake");
	}
}
