using System;
using System.Collections.Generic;

/// <summary>
/// What a project template is exported from (ProjectConfiguration.ExportTemplate): the project file,
/// and the files that the subsystems ask to pack with the template: files that go in without being
/// shown in the project, and files (or folders) that each configuration has its own copy of.
/// </summary>
internal class BuildConfig
{
	public BuildTarget3 Target;
	public readonly List<string> ExtraHiddenFiles = new List<string>();
	public readonly Dictionary<string, bool> ProjectConfigurationSpecificFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
}
