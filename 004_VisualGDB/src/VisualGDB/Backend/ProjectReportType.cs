/*
 * Kinds of report a project can produce, such as profiling or tracing.
 */
namespace VisualGDB.Backend
{
	public enum ProjectReportType
	{
		Profiling,
		Tracing,
		Project,
		CMake,
		Kernel,
	}
}
