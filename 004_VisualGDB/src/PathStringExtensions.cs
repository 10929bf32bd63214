/// <summary>
/// Paths as CMake, MSBuild property files and tools with Unix-style arguments want them.
/// </summary>
public static class PathStringExtensions
{
	public static string WithForwardSlashes(this string path) => path?.Replace('\\', '/');
}
