/*
 * Runs the build-log regex tests, then each refactor script job listed in jobs.txt. Lines starting
 * with "#" and blank lines are skipped. Each job line is split into arguments whose script, source
 * and output entries are turned into full paths before FileCollection.RunScript runs them.
 */
#region Imports

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalmeZa.Building;
using VisualGDBExtensibility;

#endregion

internal static class RefactorJobRunner
{
	public static void RunRefactorJobs(string testName = null)
	{
		BuildMessageRegexTester.ParseBuildLogs(testName);
		RunRefactorScripts(testName);
	}

	private static void RunRefactorScripts(string testName)
	{
		var jobsFile = Path.GetFullPath(@"..\..\..\InternalTests\RefactorScript\jobs.txt");
		var baseDir = Path.GetDirectoryName(jobsFile);
		foreach (var line in File.ReadAllLines(jobsFile))
		{
			if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
				continue;
			// Tabs count as spaces; a job line needs at least five arguments, and args[2] passes
			// through unchanged.
			var args = KeyValueSplitter.SplitArguments(line.Replace("\t", " ")).ToArray();
			args[0] = Path.GetFullPath(Path.Combine(baseDir, @"..\..\RefactorScripts\" + args[0]));
			ResolvePath(ref args[1], baseDir, "source.cpp");
			// For script "foo.lua" the default output becomes output\foo.out under the jobs
			// folder.
			ResolvePath(ref args[3], baseDir, @"output\" + Path.GetFileNameWithoutExtension(args[0]) + ".out");
			args[4] = KeyValueSplitter.UnescapeArgument(args[4]);
			// The process id in the temp name, e.g. RefactorScript.1234, separates concurrent
			// runs.
			FileCollection.RunScript(Path.Combine(Path.GetTempPath(), "RefactorScript." + Process.GetCurrentProcess().Id), args, Console.WriteLine, true);
		}
	}

	/// <summary>
	/// "-" or an empty value selects defaultPath. Relative results resolve against baseDir, and a
	/// rooted path stays as it is.
	/// </summary>
	private static void ResolvePath(ref string path, string baseDir, string defaultPath)
	{
		if (path == "-" || path == "")
			path = defaultPath;
		path = Path.GetFullPath(Path.Combine(baseDir, path));
	}
}
