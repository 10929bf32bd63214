using System.Collections.Generic;
using System.IO;
using VisualGDB.WPF.Wizards.Common;

/// <summary>
/// The examples of an ESP-IDF checkout (its examples folder: each folder whose CMakeLists.txt is
/// an ESP-IDF project) as the sample page of the new project wizard lists them, by their path
/// below the examples folder.
/// </summary>
internal class ESPIDFSampleList : ISampleList
{
	readonly string m_IdfPath;

	public ESPIDFSampleList(string idfPath)
	{
		m_IdfPath = idfPath;
	}

	public GenericSampleSelectionPage.SampleObject[] LoadSamples()
	{
		var result = new List<GenericSampleSelectionPage.SampleObject>();
		string examples = m_IdfPath == null ? null : Path.Combine(m_IdfPath, "examples");
		if (examples != null && Directory.Exists(examples))
			Collect(examples, "", result);
		return result.ToArray();
	}

	static void Collect(string directory, string prefix, List<GenericSampleSelectionPage.SampleObject> result)
	{
		foreach (var dir in Directory.GetDirectories(directory))
		{
			string name = prefix + Path.GetFileName(dir);
			string cmakeLists = Path.Combine(dir, "CMakeLists.txt");
			// An ESP-IDF project's top-level CMakeLists.txt includes the IDF's project.cmake; the
			// CMakeLists.txt of its components do not.
			if (File.Exists(cmakeLists) && File.ReadAllText(cmakeLists).Contains("tools/cmake/project.cmake"))
				result.Add(new GenericSampleSelectionPage.SampleObject(name, new SourceEntry(name, dir).GetDescription(), dir));
			else
				Collect(dir, name + "/", result);
		}
	}
}
