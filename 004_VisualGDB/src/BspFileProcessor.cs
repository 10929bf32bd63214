using System;
using BSPEngine;

/// <summary>
/// Keeps the generated build files of board support packages (their CMake rules) in step with
/// their definitions.
/// </summary>
internal static class BspFileProcessor
{
	/// <summary>
	/// Writes the CMake rules for the BSP (or, without one, for the BSP at path); with force, also
	/// where they exist already.
	/// </summary>
	public static void UpdateBspFiles(BoardSupportPackage bsp, string path, bool force)
	{
		// The rules are generated from the CMake templates of the BSP engine, which this build
		// does not hold. Without force (a BSP being installed) they are left out: only CMake
		// projects need them, and their load check offers to generate them.
		string name = bsp?.PackageID ?? path;
		if (!force)
		{
			Diagnostics2.Log.Warning("CMake rules for " + name + " were not generated: this build has no CMake rule generator for BSPs");
			return;
		}
		throw new NotSupportedException("Cannot regenerate the CMake files for " + name + ": this build has no CMake rule generator for BSPs");
	}
}
