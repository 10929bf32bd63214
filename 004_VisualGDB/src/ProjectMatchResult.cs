using System;

/// <summary>
/// What a BSP translator found in a folder (BspEngine.AnalyzeImportableDirectory): the vendor's
/// configuration project and how well the folder matches the translator (0: not at all).
/// </summary>
public struct ProjectMatchResult
{
	/// <summary>
	/// The vendor's configuration project that was found; null when the directory holds none.
	/// </summary>
	public string ProjectFile;

	/// <summary>
	/// Higher for a better match; the import takes the translator with the highest.
	/// </summary>
	public int SampleMatch;

	/// <summary>
	/// Throws when no configuration project was found, so a folder imported as preconfigured
	/// must hold one.
	/// </summary>
	public void ThrowIfNotFound()
	{
		if (ProjectFile == null)
			throw new Exception("The selected directory does not contain a configuration project of the selected smart configurator");
	}
}
