using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// One external configurator (ExternalConfiguratorRegistry.Find): runs the vendor tool of an
/// importer plug-in on the configuration project of a BSP it made and imports the regenerated
/// project into the BSP's generated project profile again.
/// </summary>
public class ExternalConfigurator
{
	readonly IReconfigurableProjectImporter _Importer;

	public ExternalConfigurator(IReconfigurableProjectImporter importer)
	{
		_Importer = importer;
	}

	/// <summary>
	/// With editInteractively the user first edits the configuration in the vendor tool; if that
	/// leaves the configuration project's time unchanged, nothing else is done. Then the files are
	/// regenerated and the generated project imported into GeneratedProjectProfile.
	/// </summary>
	internal void Reconfigure(FrameworkKinds.LibraryData bsp, bool editInteractively)
	{
		string projectFile = Path.GetFullPath(bsp.ConfigurableProject);
		var toolLocations = ProjectToolLocations.GetToolLocations(_Importer);
		if (editInteractively)
		{
			DateTime timestamp = File.GetLastWriteTime(projectFile);
			Run(toolLocations, projectFile, bsp.DeviceName, ProjectReconfigurationReason.EditConfigurationInteractively);
			if (File.GetLastWriteTime(projectFile) == timestamp)
			{
				Diagnostics2.Log.Info("Timestamp on " + projectFile + " unchanged. The project will not be updated.");
				return;
			}
		}

		Run(toolLocations, projectFile, bsp.DeviceName, ProjectReconfigurationReason.RegenerateFiles);

		var importer = _Importer as IExternalProjectImporter ?? throw new Exception(_Importer.UniqueID + " cannot import the regenerated project");
		var project = importer.ImportProject(new ProjectImportParameters { ProjectFile = projectFile }, new ProjectImportService(ProjectImporterInvocationContext.ManualReconfiguration, toolLocations)) ?? throw new Exception("Project importer returned an empty project");
		project.ImporterID = _Importer.UniqueID;
		string profile = Path.GetFullPath(bsp.GeneratedProjectProfile);
		XmlTools.SaveObject(ImportedProjectConverter.CreateProfile(Path.GetDirectoryName(profile), project), profile);
	}

	/// <summary>
	/// Runs the tool that the importer gives for the reason and waits for it (the user may cancel
	/// the wait, which ends the tool); then its finalizer, and the expected output must exist.
	/// </summary>
	void Run(Dictionary<string, string> toolLocations, string projectFile, string deviceID, ProjectReconfigurationReason reason)
	{
		var invocation = _Importer.GetReconfigurationToolInvocation(new ProjectReconfigurationContext { Reason = reason, ProjectFile = projectFile, DeviceID = deviceID }, toolLocations);
		if (invocation == null)
			return;

		var tool = invocation.Value;
		var startInfo = new ProcessStartInfo(tool.CommandLine.Command, tool.CommandLine.Arguments ?? "") { UseShellExecute = false, WorkingDirectory = tool.CommandLine.WorkingDirectory ?? Path.GetDirectoryName(projectFile) };
		foreach (var line in (tool.CommandLine.Environment ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
		{
			int idx = line.IndexOf('=');
			if (idx > 0)
				startInfo.EnvironmentVariables[line.Substring(0, idx)] = line.Substring(idx + 1);
		}

		using (var process = Process.Start(startInfo) ?? throw new Exception("Failed to start " + tool.CommandLine.Command))
		{
			string title = tool.Title ?? Path.GetFileName(tool.CommandLine.Command);
			if (!AppHost.RunWithProgress(process.WaitForExit, title, "Waiting for " + title + "...", true, () => process.Kill()) || !process.HasExited)
				throw new OperationCanceledException();
		}

		tool.Finalizer?.Invoke();
		if (tool.ExpectedOutputFile != null && !File.Exists(tool.ExpectedOutputFile))
			throw new Exception(tool.ExpectedOutputFile + " was not created");
	}
}
