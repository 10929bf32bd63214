/*
 * Adds an open-file command to the OS-selection menu commands and classifies DTE projects.
 * ExtendedMenuCommands keeps the extra command's visibility in step with the project service's
 * mode, in the same way the base class handles its own commands. ProjectKindDetector reads a
 * project's VisualGDB settings file to tell VisualGDB, Android VisualGDB and Android-only projects
 * apart. It also offers type checks on loaded settings.
 */
using EnvDTE;
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

class ExtendedMenuCommands : DynamicMenuBase
{
	private readonly IProjectService projectService;
	private readonly MenuCommand OpenFileCommand;

	public ExtendedMenuCommands(IProjectService _ctx, CommandIds commandCreateOSProject, CommandIds commandAddExistingOSProject, CommandIds commandOpenFile)
		: base(_ctx, commandCreateOSProject, commandAddExistingOSProject)
	{
		projectService = _ctx;
		OpenFileCommand = new MenuCommand(OpenFileHandler, new CommandID(typeof(CommandIds).GUID, (int)commandOpenFile));
		UpdateOpenFileCommand();
		projectService.ProjectModeChanged += projectService_ProjectModeChanged;
	}

	void UpdateOpenFileCommand()
	{
		var mode = projectService.ProjectMode;
		OpenFileCommand.Enabled = mode == ItemState.OpenSolution;
		OpenFileCommand.Visible = mode != ItemState.Unknown;
	}

	void OpenFileHandler(object sender, EventArgs e)
	{
		try
		{
			projectService.OpenFile();
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	public override MenuCommand[] MenuCommands
	{
		// Three commands: the two from DynamicMenuBase followed by the open-file command.
		get { return base.MenuCommands.AppendSlow(OpenFileCommand).ToArray(); }
	}

	void projectService_ProjectModeChanged(object sender, EventArgs e)
	{
		UpdateOpenFileCommand();
	}
}

static class ProjectKindDetector
{
	/// <summary>
	/// An .androidproj extension, compared ignoring case, marks a packaging project. Otherwise, a
	/// project whose active solution configuration targets the "Android" platform is a platform
	/// project. Errors while reading the file name are ignored, but errors from the solution lookup
	/// propagate.
	/// </summary>
	public static bool TryGetAndroidKind(Project dteProject, out ProjectKind type)
	{
		try
		{
			if (string.Compare(Path.GetExtension(dteProject.FullName), ".androidproj", StringComparison.InvariantCultureIgnoreCase) == 0)
			{
				type = ProjectKind.AndroidPackaging;
				return true;
			}
		}
		catch
		{
		}

		SolutionContext context = ProjectFinder.GetContextForProject(dteProject.DTE.Solution.SolutionBuild.ActiveConfiguration, dteProject);
		if (context != null && context.PlatformName == "Android")
		{
			type = ProjectKind.AndroidPlatform;
			return true;
		}

		type = ProjectKind.None;
		return false;
	}

	public static bool IsEmbeddedProject(VisualGDBProjectSettings2 settings) { return settings?.Project is EmbeddedProjectSubsystemSettings || settings?.Project is ExternalEmbeddedProjectSubsystemSettings; }
	public static bool IsArduinoProject(VisualGDBProjectSettings2 settings) { return settings?.Project is ArduinoProjectSubsystemSettings; }
	public static bool IsEspIdfProject(VisualGDBProjectSettings2 settings) { return settings?.Project is ESPIDFProjectSubsystemSettings; }
	/// <summary>
	/// Embedded projects also count as Linux projects here.
	/// </summary>
	public static bool IsLinuxProject(VisualGDBProjectSettings2 settings) { return IsEmbeddedProject(settings) || settings?.Project is LinuxProjectSubsystemSettings; }

	/// <summary>
	/// True only for CMake builds whose project-mode settings are present.
	/// </summary>
	internal static bool HasCMakeProjectMode(VisualGDBProjectSettings2 settings) { return settings?.Build is CMakeBuildSubsystemSettings cmakeMode && cmakeMode.ProjectModeSettings != null; }

	public static ProjectKind GetProjectKind(DTE dte, Project dteProject, out VisualGDBProjectSettings2 settings)
	{
		settings = null;
		try
		{
			if (dteProject == null)
				return ProjectKind.None;

			ProjectSettingsFileInfo settingsFileInfo = ProjectDescriptor.GetSettingsFileInfo(ProjectFinder.GetProjectFilePath(dteProject, false, null));
			// Without a settings file, a dummy one is generated and only the Android check can
			// still give a kind; any failure in that path yields None.
			if (!settingsFileInfo.SettingsFileExists)
			{
				try
				{
					ProjectFinder.GenerateDummySettingsFile(dteProject.DTE, dteProject);
					if (TryGetAndroidKind(dteProject, out var expected))
						return expected;
				}
				catch
				{
				}
				return ProjectKind.None;
			}

			settings = SettingsLoader.TryLoad(settingsFileInfo);
			if (settings == null)
				return ProjectKind.None;
			// Settings that load give a VisualGDB kind, Android when the project subsystem is
			// Android; settings that cannot be loaded give None, with settings left null.
			if (!(settings.Project is AndroidProjectSubsystemSettings))
				return ProjectKind.VisualGDB;
			else
				return ProjectKind.AndroidVisualGDB;
		}
		catch
		{
			return ProjectKind.None;
		}
	}
}
