using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.Backend.Embedded.MemoryExplorer
{
	/// <summary>
	/// The state of the memory explorer tool window (the program's memory use by section and
	/// symbol), owned by its MemoryExplorerHost: the project that the window follows (the startup
	/// project), its built program ($(TargetPath) of the project's active configuration) and how
	/// much of each memory the program takes. The report is read again when the program was
	/// rebuilt.
	/// </summary>
	public class MemoryExplorerController
	{
		DateTime _TargetTime;

		public VisualGDBProjectSettings2 Project { get; private set; }

		/// <summary>
		/// The project file of the followed project.
		/// </summary>
		public string ProjectPath { get; private set; }

		/// <summary>
		/// The program that the report was read from; null when the project has none (yet).
		/// </summary>
		public string TargetPath { get; private set; }

		public MemoryUtilizationReport Report { get; private set; }

		/// <summary>
		/// Why there is no report (no project, the program is not built, it cannot be read).
		/// </summary>
		public string Status { get; private set; } = "No embedded project is loaded.";

		/// <summary>
		/// Raised after Report (or Status) changed.
		/// </summary>
		public event EventHandler ReportChanged;

		/// <summary>
		/// Follows the project (AddIn.ApplyProjectState: the new startup project, when it is an
		/// embedded one) and reads the report of its program.
		/// </summary>
		public void SetMonitoredProject(VisualGDBProjectSettings2 settings, string projectPath)
		{
			Project = settings;
			ProjectPath = projectPath;
			Refresh(true);
		}

		/// <summary>
		/// Reads the report again when the program was rebuilt (or moved) since it was read, or
		/// always with force.
		/// </summary>
		public void Refresh(bool force)
		{
			string target;
			try
			{
				target = LocateTarget();
			}
			catch (Exception ex)
			{
				Update(null, null, DateTime.MinValue, "Cannot locate the program of " + Path.GetFileName(ProjectPath) + ": " + ex.Message);
				return;
			}

			DateTime time = target != null && File.Exists(target) ? File.GetLastWriteTimeUtc(target) : DateTime.MinValue;
			if (!force && target == TargetPath && time == _TargetTime)
				return;

			if (ProjectPath == null)
				Update(null, null, time, "No embedded project is loaded.");
			else if (target == null)
				Update(null, null, time, "The program file of " + Path.GetFileName(ProjectPath) + " is not known.");
			else if (time == DateTime.MinValue)
				Update(target, null, time, Path.GetFileName(target) + " has not been built yet.");
			else
			{
				try
				{
					Update(target, MemoryReportBuilder.BuildMemoryReport(target, null, null), time, null);
				}
				catch (Exception ex)
				{
					Update(target, null, time, "Cannot read " + target + ": " + ex.Message);
				}
			}
		}

		void Update(string target, MemoryUtilizationReport report, DateTime time, string status)
		{
			TargetPath = target;
			_TargetTime = time;
			Report = report;
			Status = status;
			ReportChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// $(TargetPath) of the active configuration of the project, as the IDE's solution has it.
		/// </summary>
		string LocateTarget()
		{
			if (ProjectPath == null)
				return null;
			var project = AppHost.ActionRunner?.SolutionManager?.FindAssociatedVisualGDBProject(ProjectPath);
			var configuration = project?.GetConfiguration(project.ActiveConfiguration, false)?.Configuration;
			string target = configuration?.ExpandMacros("$(TargetPath)");
			return string.IsNullOrEmpty(target) ? null : target;
		}

		/// <summary>
		/// Makes the linker keep the relocation records that tracing reads (Ld.EmitRelocations, as the
		/// tracing page's button does) in configuration, or, when it is null, in the configuration of
		/// the open project that keeps its settings in settingsFilePath, and in otherConfigurations
		/// (null for none). False when no such configuration is open. The program has them once it is
		/// rebuilt.
		/// </summary>
		public static bool FixRelocationRecords(string settingsFilePath, IVCConfiguration configuration, IEnumerable<IVCConfiguration> otherConfigurations)
		{
			if (configuration == null)
			{
				var project = AppHost.ActionRunner?.ActiveSession?.FindProject(settingsFilePath);
				configuration = project?.VCProject?.Configurations?.FirstOrDefault(c => NativePath.ArePathsEqual(project.GetSettingsFileInfo(c.NameIncludingPlatform).SettingsFile, settingsFilePath));
				if (configuration == null)
					return false;
			}
			var edit = new ProjectContext();
			edit.SetProperty(ProjectPropertyKeys.EmitRelocations, null);
			edit.ApplyConfiguration(configuration, otherConfigurations);
			return true;
		}
	}
}
