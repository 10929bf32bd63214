using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Subsystems;
using VisualGDBExtensibility;

/// <summary>
/// The gcov data of one run of a program built with coverage: where the program writes its .gcda
/// files on the target and where the build left the matching .gcno files. Data left by an earlier
/// run is deleted when the tracker is made, so that a report counts this run alone.
/// </summary>
internal class CoverageTracker
{
	public readonly CoverageDirectorySet[] Directories;

	public CoverageTracker(CommandRunner2 target, CoverageDirectorySet[] directories)
	{
		Directories = directories;
		foreach (var dir in directories)
		{
			string runtime = RuntimeDirectory(dir);
			if (runtime != null)
				target.RunCommand("find", Quote(runtime) + " -name '*.gcda' -delete", null, null, -1, CommandFlags.None, null);
		}
	}

	/// <summary>
	/// Where the program writes the .gcda files of the set: its runtime directory, else the
	/// directory it was built in (gcov's default).
	/// </summary>
	public static string RuntimeDirectory(CoverageDirectorySet dir) => dir.RunTimeDirectoryOnTarget ?? dir.BuildTimeDirectoryOnBuildMachine;

	/// <summary>
	/// The .gcda files that the program has written so far under the set's runtime directory.
	/// </summary>
	public List<string> FindDataFiles(CommandRunner2 target, CoverageDirectorySet dir)
	{
		var result = target.RunCommand("find", Quote(RuntimeDirectory(dir)) + " -name '*.gcda'", null, null, -1, CommandFlags.None, null);
		return result.Success ? result.OutputLines.Where(l => l.EndsWith(".gcda")).ToList() : new List<string>();
	}

	internal static string Quote(string path) => "\"" + path.Replace("\"", "\\\"") + "\"";
}
