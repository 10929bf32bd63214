using System;
using System.IO;

public static partial class AppHost
{
	/// <summary>
	/// Raised when the installed packages may have changed (after the package manager closes), so
	/// that whoever keeps a list of them reloads it.
	/// </summary>
	public static event Action PackageCatalogChanged;

	public static void y2() => PackageCatalogChanged?.Invoke();

	/// <summary>
	/// Where the auxiliary tools (CMake, XMing, ccache, ...) are installed, one folder each.
	/// </summary>
	public static string ToolsDirectory => Path.Combine(DataDirectory, "Tools");

	/// <summary>
	/// Where test framework packages are installed (TESTFW_BASE), one folder per framework ID.
	/// </summary>
	public static string TestFrameworksDirectory => Path.Combine(DataDirectory, "TestFrameworks");
}
