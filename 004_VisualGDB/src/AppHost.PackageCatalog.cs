using System;

public static partial class AppHost
{
	/// <summary>
	/// Raised when the installed packages may have changed (after the package manager closes), so
	/// that whoever keeps a list of them reloads it.
	/// </summary>
	public static event Action PackageCatalogChanged;

	public static void y2() => PackageCatalogChanged?.Invoke();
}
