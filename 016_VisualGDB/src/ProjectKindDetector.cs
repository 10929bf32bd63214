/*
 * Classifies an IDE project as a VisualGDB project, an Android project or neither. GetProjectKind
 * loads the project's settings file when it exists; otherwise it falls back to
 * TryGetAndroidProjectKind, which checks the project file's extension first and then the active
 * solution platform. An exception caught in GetProjectKind yields ProjectStatus.None.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

internal static partial class ProjectKindDetector
{
	public static bool TryGetAndroidProjectKind(EnvDTE.Project project, out ProjectStatus kind)
	{
		try
		{
			// The extension match ignores case, so ".AndroidProj" also counts; if reading FullName
			// throws, the platform check still runs.
			if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(project.FullName), ".androidproj") == 0)
			{
				kind = ProjectStatus.AndroidPackagingProject;
				return true;
			}
		}
		catch
		{
		}

		EnvDTE.SolutionContext context = ProjectLocator.FindActiveSolutionContext(project.DTE.Solution.SolutionBuild.ActiveConfiguration, project);
		// The platform name must equal "Android" exactly, with case.
		if (context != null && context.PlatformName == "Android")
		{
			kind = ProjectStatus.AndroidPlatformProject;
			return true;
		}

		kind = ProjectStatus.None;
		return false;
	}

	public static ProjectStatus GetProjectKind(EnvDTE.DTE dte, EnvDTE.Project project, out VisualGDBProjectSettings2 settings)
	{
		settings = null;
		try
		{
			if (project == null)
				return ProjectStatus.None;

			ProjectSettingsFileInfo settingsFile = LaunchSettings.ToSettingsFileInfo(ProjectLocator.GetLaunchSettings(project, false, null));
			if (!settingsFile.SettingsFileExists)
			{
				try
				{
					// If this throws, the catch skips the Android check and the method returns
					// None.
					ProjectLocator.GetActiveContext(project.DTE, project);
					ProjectStatus androidKind;
					if (TryGetAndroidProjectKind(project, out androidKind))
						return androidKind;
				}
				catch
				{
				}
				return ProjectStatus.None;
			}

			settings = ProjectFileHelper.LoadSettings(settingsFile);
			if (settings == null)
				return ProjectStatus.None;

			// Settings of any subsystem other than Android make this a VisualGDB project.
			if (!(settings.Project is AndroidProjectSubsystemSettings))
				return ProjectStatus.VisualGDBProject;
			return ProjectStatus.AndroidProject;
		}
		catch
		{
			return ProjectStatus.None;
		}
	}
}
