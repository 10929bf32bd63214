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
	/// What of an ESP-IDF installation GetIDFInstallationPrefix gives: Install, the git that its
	/// setup and builds run (IDF_GIT_DIR is its folder).
	/// </summary>
	public enum InstallationRootType
	{
		Install,
	}

	/// <summary>
	/// The git executable of the ESP-IDF installation; the user is asked to locate it when it is
	/// not found (see GetToolPath).
	/// </summary>
	public static string GetIDFInstallationPrefix(InstallationRootType type)
	{
		return GetToolPath(Tool.Git);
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
