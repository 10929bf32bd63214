using System;
using System.IO;

/// <summary>
/// What the profiling commands share about a project's profiling sessions.
/// </summary>
public static class ProfilingHelpers
{
	/// <summary>
	/// The folder under the project's directory that a profiling session's report goes to
	/// (LaunchPerformanceSession sets it as the session's SessionFileDirectory) and that the
	/// reports window lists a project's profiling reports from, beside the trace reports'
	/// "TraceReports". Null for a project without a file.
	/// </summary>
	public static string GetDefaultSessionStorageFolder(BuildTarget3 project) => GetFolder(project?.ProjectFilePath);

	public static string GetDefaultSessionStorageFolder(IProjectInfo project) => GetFolder(project?.FullName);

	static string GetFolder(string projectFile)
	{
		string directory = string.IsNullOrEmpty(projectFile) ? null : Path.GetDirectoryName(projectFile);
		return string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, "ProfilingReports");
	}
}
