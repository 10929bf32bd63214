// Stand-in (named in the README): the conversion of another IDE's project file to CMake
// (/prj2cmake). No part names that project format or the importer that reads it, so loading the
// project refuses with a message saying so.
using System;
using System.IO;

/// <summary>
/// Converts a project file of another IDE into a CMake project (/prj2cmake).
/// </summary>
internal class ProjectToCMakeConverter
{
	public readonly string ProjectFile;

	ProjectToCMakeConverter(string projectFile)
	{
		ProjectFile = projectFile;
	}

	/// <summary>
	/// Loads the project file to convert.
	/// </summary>
	public static ProjectToCMakeConverter Load(string projectFile)
	{
		if (!File.Exists(projectFile))
			throw new FileNotFoundException("Project file not found: " + projectFile, projectFile);
		// No file of the program names the project format that this conversion reads, nor the
		// importer that parses it.
		throw new NotSupportedException("Cannot convert " + projectFile + " to CMake: this build has no importer for its project format");
	}

	/// <summary>
	/// Writes the loaded project as CMakeLists.txt at the given path.
	/// </summary>
	public static void WriteCMakeLists(ProjectToCMakeConverter project, string outputFile, string projectName, string toolchain)
	{
		throw new NotSupportedException("Cannot convert " + project.ProjectFile + " to " + outputFile + ": this build has no importer for its project format");
	}
}
