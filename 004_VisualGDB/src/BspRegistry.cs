using BSPEngine;

/// <summary>
/// The BSPs that the program itself brings.
/// </summary>
internal static class BspRegistry
{
	static LoadedBSP _SystemBSP;

	/// <summary>
	/// The program's own BSP, for no device and no toolchain: its folder is the program's folder,
	/// so the debug methods that the program brings for any device (an EDP.xml there) are found
	/// through it (LoadedBSP.FindDebugMethodByID).
	/// </summary>
	public static LoadedBSP SystemBSP => _SystemBSP ?? (_SystemBSP = LoadedBSP.SynthesizeForToolchain(null, AppHost.InstallDirectory));
}
