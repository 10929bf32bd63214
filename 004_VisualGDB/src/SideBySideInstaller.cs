using System.IO;

/// <summary>
/// Turns an installed BSP into the side-by-side layout (BspManager.MultipleVersionsMarkerFile),
/// where each version of a BSP sits in its own subfolder, so that another version of it (such as
/// the one the team shares) can be installed beside it.
/// </summary>
internal static class SideBySideInstaller
{
	/// <summary>
	/// Moves the BSP's folder into a subfolder named by its version, marks the old folder as
	/// holding several versions; the installed packages are scanned again on their next use, so
	/// that the BSP is found at its new place.
	/// </summary>
	public static void ConvertLocalCopyToMultiVersion(ExtendedBSPSummary bsp)
	{
		if (bsp.MultiVersionContext != null)
			return;

		string directory = Path.GetFullPath(bsp.Directory).TrimEnd('\\', '/');
		string temporaryDirectory = directory + ".converting";
		Directory.Move(directory, temporaryDirectory);
		Directory.CreateDirectory(directory);
		Directory.Move(temporaryDirectory, Path.Combine(directory, bsp.Version));
		File.WriteAllText(Path.Combine(directory, BspManager.MultipleVersionsMarkerFile), BspManager.MultipleVersionsMarkerText);

		AppHost.Reset2();
	}
}
