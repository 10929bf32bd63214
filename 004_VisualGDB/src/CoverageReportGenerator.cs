using System;
using System.IO;
using System.Linq;
using VisualGDB.Backend.Subsystems;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

/// <summary>
/// Builds the gcov report of a run: the .gcda files that the program wrote on the target are
/// brought next to the build's .gcno files on the machine that runs gcov (the build machine), gcov
/// annotates the sources there, and the .gcov files land in the report directory on this computer,
/// in a folder named after the project.
/// </summary>
internal class CoverageReportGenerator
{
	readonly RemoteHostSettings _TargetHost, _GcovHost;
	readonly CoverageTracker _Tracker;
	readonly string _Gcov, _ReportDirectory;

	public CoverageReportGenerator(RemoteHostSettings targetHost, RemoteHostSettings gcovHost, CoverageTracker tracker, string gcov, string reportDirectory, string projectFile)
	{
		_TargetHost = targetHost;
		_GcovHost = gcovHost ?? targetHost;
		_Tracker = tracker;
		_Gcov = gcov;
		_ReportDirectory = Path.Combine(reportDirectory, Path.GetFileNameWithoutExtension(projectFile));
	}

	static bool SameHost(RemoteHostSettings a, RemoteHostSettings b) => RemoteHostSettings.IsValid(a) ? a.Equals(b) : !RemoteHostSettings.IsValid(b);

	public void Generate()
	{
		var connections = AppHost.ActionRunner.Connections;
		var target = connections.Connect(_TargetHost, ConnectionMode.Command, null);
		var gcovRunner = SameHost(_TargetHost, _GcovHost) ? target : connections.Connect(_GcovHost, ConnectionMode.Command, null);
		Directory.CreateDirectory(_ReportDirectory);

		foreach (var dir in _Tracker.Directories)
		{
			string runtime = CoverageTracker.RuntimeDirectory(dir);
			string noteDirectory = dir.AlternativeNoteFileDirectoryOnBuildMachine ?? dir.BuildTimeDirectoryOnBuildMachine;
			foreach (var dataFile in _Tracker.FindDataFiles(target, dir))
			{
				string relative = dataFile.Substring(runtime.Length).TrimStart('/');
				string dataOnGcovHost = dataFile;
				if (gcovRunner != target || runtime != dir.BuildTimeDirectoryOnBuildMachine)
				{
					dataOnGcovHost = dir.BuildTimeDirectoryOnBuildMachine + "/" + relative;
					string local = AppHost.GetTempFileName();
					try
					{
						if (!target.TryDownloadFile(dataFile, local, out string error))
							throw new Exception("Cannot read " + dataFile + ": " + error);
						if (!gcovRunner.UploadFile(dataOnGcovHost, local))
							throw new Exception("Cannot copy " + dataFile + " to " + dataOnGcovHost);
					}
					finally
					{
						File.Delete(local);
					}
				}

				string objectDirectory = PathUtil2.ParentDirectory(noteDirectory + "/" + relative);
				string workDirectory = gcovRunner.RunCommand("mktemp", "-d", null, null, -1, CommandFlags.None, null).OutputLines.FirstOrDefault();
				if (string.IsNullOrEmpty(workDirectory))
					throw new Exception("Cannot create a temporary directory for gcov");
				try
				{
					var result = gcovRunner.RunCommand(_Gcov, "-p -o " + CoverageTracker.Quote(objectDirectory) + " " + CoverageTracker.Quote(dataOnGcovHost), workDirectory, null, -1, CommandFlags.None, null);
					if (!result.Success)
						throw new Exception(_Gcov + " failed on " + dataOnGcovHost + ":\n" + string.Join("\n", result.OutputLines));
					foreach (var report in gcovRunner.RunCommand("ls", "-1", workDirectory, null, -1, CommandFlags.None, null).OutputLines.Where(f => f.EndsWith(".gcov")))
						gcovRunner.DownloadFileChecked(workDirectory + "/" + report, Path.Combine(_ReportDirectory, report));
				}
				finally
				{
					gcovRunner.RunCommand("rm", "-rf " + CoverageTracker.Quote(workDirectory), null, null, -1, CommandFlags.None, null);
				}
			}
		}
	}

	/// <summary>
	/// Builds the report and deletes the run's .gcda files, so that a later report counts a later
	/// run alone.
	/// </summary>
	public void GenerateAndStop()
	{
		Generate();
		var target = AppHost.ActionRunner.Connections.Connect(_TargetHost, ConnectionMode.Command, null);
		foreach (var dir in _Tracker.Directories)
			target.RunCommand("find", CoverageTracker.Quote(CoverageTracker.RuntimeDirectory(dir)) + " -name '*.gcda' -delete", null, null, -1, CommandFlags.None, null);
	}
}
