using System.Collections.Generic;

/// <summary>
/// The test framework that a project's build adds: its ID and the values of its configurable
/// properties (kept with the build settings, and written into the embedded profile).
/// </summary>
public class ProjectBuildInfo
{
	public string TestFrameworkID;

	public Dictionary<string, string> TestFrameworkProperties;
}
