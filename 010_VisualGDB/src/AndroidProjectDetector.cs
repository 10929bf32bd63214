/*
 * Classifies a Visual Studio project for the add-in. ResolveProjectKind looks for a settings file
 * through y55.r and tp4.e. When one exists, it loads it and reports whether its project subsystem
 * is Android. Without a settings file it falls back to TryGetAndroidProjectKind, which checks for
 * an .androidproj extension and then for an "Android" platform in the active solution
 * configuration. The remaining helpers test settings subsystem types and return false for null
 * settings.
 */
using System;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.VSPackage;

internal static class AndroidProjectDetector {
	/// <summary>
	/// The extension comparison ignores case, and errors reading FullName are ignored. The platform
	/// lookup is outside the try, so its exceptions reach the caller.
	/// </summary>
	public static bool TryGetAndroidProjectKind(EnvDTE.Project project, out AndroidProjectKind kind) {
		try {
			if (StringComparer.InvariantCultureIgnoreCase.Compare(System.IO.Path.GetExtension(project.FullName), ".androidproj") == 0) {
				kind = AndroidProjectKind.AndroidPackagingProject;
				return true;
			}
		} catch {
		}
		EnvDTE.SolutionContext context = y55.q(project.DTE.Solution.SolutionBuild.ActiveConfiguration, project);
		// The platform name must match "Android" exactly, including case.
		if (context != null && context.PlatformName == "Android") {
			kind = AndroidProjectKind.AndroidPlatformProject;
			return true;
		}
		kind = AndroidProjectKind.Unknown;
		return false;
	}

	public static bool IsEmbeddedProject(VisualGDB.VisualGDBProjectSettings2 settings) {
		return settings?.Project is VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings or VisualGDB.ExternalProjectSubsystems.Embedded.ExternalEmbeddedProjectSubsystemSettings;
	}

	public static bool IsArduinoProject(VisualGDB.VisualGDBProjectSettings2 settings) {
		return settings?.Project is VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings;
	}

	public static bool IsEspIdfProject(VisualGDB.VisualGDBProjectSettings2 settings) {
		return settings?.Project is VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.ESPIDFProjectSubsystemSettings;
	}

	public static bool IsLinuxOrEmbeddedProject(VisualGDB.VisualGDBProjectSettings2 settings) {
		return IsEmbeddedProject(settings) || settings?.Project is VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings;
	}

	/// <summary>
	/// True only when Build is CMake settings whose ProjectModeSettings is set; another build type
	/// or null yields false.
	/// </summary>
	internal static bool HasCMakeProjectMode(VisualGDB.VisualGDBProjectSettings2 settings) {
		return (settings?.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings is not null;
	}

	/// <summary>
	/// settings stays null unless a settings file was found and parsed. Any exception, or a null
	/// project, yields Unknown.
	/// </summary>
	public static AndroidProjectKind ResolveProjectKind(EnvDTE.DTE dte, EnvDTE.Project project, out VisualGDB.VisualGDBProjectSettings2 settings) {
		settings = null;
		try {
			if (project == null)
				return AndroidProjectKind.Unknown;
			var fileInfo = tp4.e(y55.r(project, false, null));
			if (!fileInfo.SettingsFileExists) {
				try {
					// If y55.n throws, the Android check is skipped and the result is Unknown.
					y55.n(project.DTE, project);
					if (TryGetAndroidProjectKind(project, out AndroidProjectKind kind))
						return kind;
				} catch {
				}

				return AndroidProjectKind.Unknown;
			}
			settings = xd1.e(fileInfo);
			if (settings == null)
				return AndroidProjectKind.Unknown;
			// Any non-Android subsystem, including a null Project, counts as a plain VisualGDB
			// project.
			if (settings.Project is not VisualGDB.Backend.Subsystems.Project.AndroidProjectSubsystemSettings)
				return AndroidProjectKind.VisualGDBProject;
			return AndroidProjectKind.VisualGDBAndroidProject;
		} catch {
			return AndroidProjectKind.Unknown;
		}
	}
}
