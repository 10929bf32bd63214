using System;
using Dravidor.GUI.Portable.Legacy;
using MeldeTia.Tools;

/// <summary>
/// Finds the tools that the SDK checkouts run, and watches their output while a checkout runs.
/// </summary>
public static class GitPathLocator
{
	public enum Tool
	{
		Git,
	}

	/// <summary>
	/// The full path of the tool; the user is asked to locate it when it is not found, and a
	/// cancelled browse throws.
	/// </summary>
	public static string GetToolPath(Tool tool)
	{
		return GitTools.LocateGit(GitTools.GitToolKind.Interactive) ?? throw new Exception("Could not locate " + tool.ToString().ToLower());
	}

	/// <summary>
	/// The output callback of a checkout's steps: a line where git reports an error ("fatal: ..."
	/// or "error: ...") becomes the text of the current step, so the progress shows why it fails.
	/// </summary>
	public static void ReportError(string line, IItemizedProgressReporter reporter)
	{
		if (line.StartsWith("fatal:", StringComparison.Ordinal) || line.StartsWith("error:", StringComparison.Ordinal))
			reporter.ReportTaskProgress(line.Trim());
	}
}
