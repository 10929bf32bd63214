/*
 * Finds a project's profiling reports and starts new profiling sessions. It lists the files in the
 * project's default session storage folder as reports, and it serves as its own start command,
 * whose Run launches a performance session.
 */
using System.IO;
using System.Collections.Generic;
using VisualGDB.Backend;
using LanlaLix.Logic;

class ProfilingReportLocator: IProjectReportLocator, IStartSessionCommand
{
	//Returns the name of the reports type and the kind of command can produce it
	public string Text { get { return "Start a new profiling session"; } }
	public ProjectReportType Icon { get { return ProjectReportType.Profiling; } }
	public string ReportKind { get { return "profiling"; } }
	/// <summary>
	/// Returning this makes Run below the action behind Text and Icon.
	/// </summary>
	public IStartSessionCommand StartCommand { get { return this; } }

	//Find report files for the project
	public ProjectReportFileInfo[] GetReportsForProject(BuildTarget3 Project, out string ReportsRoot)
	{
		ReportsRoot = ProfilingHelpers.GetDefaultSessionStorageFolder(Project);
		// A missing storage location gives null, unlike an existing folder with no reports, which
		// gives an empty array.
		if (ReportsRoot == null)
			return null;

		List<ProjectReportFileInfo> result = new List<ProjectReportFileInfo>();
		if (Directory.Exists(ReportsRoot))
		{
			foreach (var file in Directory.GetFiles(ReportsRoot))
			{
				// Files whose report name cannot be read are skipped, so the other files are still
				// listed.
				try
				{
					string name = ProfilerReportFile.GetReportName(file);
					result.Add(new ProjectReportFileInfo(ProjectReportType.Profiling, file, name));
				}
				catch { }
			}
		}
		return result.ToArray();
	}

	public bool HasReportsForProject(BuildTarget3 Project)
	{
		string reportDir = ProfilingHelpers.GetDefaultSessionStorageFolder(Project);
		// This counts every file in the folder, including ones that GetReportsForProject would
		// skip.
		return Directory.Exists(reportDir) && Directory.GetFiles(reportDir).Length!=0;
	}

	public void Run(BuildTarget3 Project)
	{
		// If the exposed object is not an EnvDTE.Project, the as cast passes null.
		AddIn.LaunchPerformanceSession.CommandInstance.DoExecute(Project.GetExposedObject() as EnvDTE.Project);
	}
}
