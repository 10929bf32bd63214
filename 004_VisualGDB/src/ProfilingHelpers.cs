using System;
using System.IO;
using LanlaLix;
using VisualGDB.VisualGDBUserPreferences;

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

	/// <summary>
	/// The settings of the project's last profiling session of the kind asked for (an embedded one
	/// has no Linux part, a Linux one has), which the profile command's dialog starts from; null
	/// when there are none. They are kept in the project's user preferences (part 014 names this
	/// GetLastProfilingSettings).
	/// </summary>
	public static LanlaLixSettings UploadExtraSamplesIfNeeded(IProjectInfo project, bool embedded)
	{
		using (var wrapper = project.OpenSettings(false))
		{
			var last = wrapper?.ProjectSettings?.Preferences?.Debug?.LastProfilingSettings;
			if (last == null || (last.Linux == null) != embedded)
				return null;
			return last;
		}
	}

	/// <summary>
	/// Keeps the settings of the profiling session that starts in the project's user preferences
	/// (part 014: StoreLastProfilingSettings).
	/// </summary>
	public static void SaveProfilingSettingsToProject(IProjectInfo project, LanlaLixSettings settings)
	{
		using (var wrapper = project.OpenSettings(false))
		{
			var store = wrapper?.ProjectSettings?.Preferences;
			if (store == null)
				return;
			((DebugPreferencesBase)store.GetValue(true)).LastProfilingSettings = settings;
			store.Save();
		}
	}

	/// <summary>
	/// Before an embedded profiling session: the program that the session profiles (the project's
	/// target as this computer reads it) must have been built and, for a project built on another
	/// machine, be readable here, since its symbols and relocation records are read from it. The
	/// user is told what is missing and false returned otherwise; executable is the program's path.
	/// </summary>
	internal static bool VerifyRemoteExecutableAccessibility(PathSegments context, IProjectInfo project, IVisualGDBPackageWrapper settings, out string executable)
	{
		executable = context.IdeInfo?.TargetPath;
		if (string.IsNullOrEmpty(executable))
		{
			Dialogs2.ShowMessage("Cannot determine the program that " + project.Name2 + " builds. Please build the project first.");
			return false;
		}
		if (!File.Exists(executable))
		{
			if (context.IsRemote)
				Dialogs2.ShowMessage(executable + " (built on " + context.BuildHost.HostName + ") cannot be read from this computer. Please build the project and make sure its output directory is mapped to this computer.");
			else
				Dialogs2.ShowMessage(executable + " does not exist. Please build the project first.");
			return false;
		}
		return true;
	}

	static string GetFolder(string projectFile)
	{
		string directory = string.IsNullOrEmpty(projectFile) ? null : Path.GetDirectoryName(projectFile);
		return string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, "ProfilingReports");
	}
}
