using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// Opens a project whose settings build it with CMake as the CMake project kind that its settings
/// extension names (CMakeProject.CreateProjectInstance): the IDE package's project factory tries it
/// first for every project that is not a code-model embedded project.
/// </summary>
internal static class CMakeProjectLoader
{
	/// <summary>
	/// Null when the settings do not build the project with CMake. The context is not used (the
	/// package passes none).
	/// </summary>
	public static CMakeProjectModel TryLoad(CMakeProjectService service, VisualGDBProjectSettings2 settings, object context)
	{
		if (!(settings?.Build is CMakeBuildSubsystemSettings))
			return null;
		return CMakeProject.CreateProjectInstance(service, settings) as CMakeProjectModel;
	}
}
