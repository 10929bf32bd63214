using System;

/// <summary>
/// A project that a build log declares when the build of the project starts; the messages printed
/// while it builds belong to its scope.
/// </summary>
public class MsBuildLogProjectDeclarationEntry
{
	/// <summary>
	/// The project and configuration that a build message was printed for.
	/// </summary>
	public class ProjectScope
	{
		public readonly string ProjectFile;
		public readonly string Configuration;

		public ProjectScope(string projectFile, string configuration)
		{
			ProjectFile = projectFile;
			Configuration = configuration;
		}

		public string ProjectName => ProjectFile == null ? null : System.IO.Path.GetFileNameWithoutExtension(ProjectFile);
	}
}
