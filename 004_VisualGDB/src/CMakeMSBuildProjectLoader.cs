using VisualGDB;

/// <summary>
/// The IDE package's last loader for a project that CMakeProjectLoader did not take: the project is
/// opened as a CMake project all the same (CMakeProject.CreateProjectInstance), whose constructor
/// reports settings that do not build with CMake. No part holds another model for such a project.
/// </summary>
internal static class CMakeMSBuildProjectLoader
{
	/// <summary>
	/// The context is not used (the package passes none).
	/// </summary>
	public static CMakeProjectModel Load(CMakeProjectService service, VisualGDBProjectSettings2 settings, object context)
	{
		return (CMakeProjectModel)CMakeProject.CreateProjectInstance(service, settings);
	}
}
