using BSPEngine;

/// <summary>
/// A translator of a vendor's device configuration tool (a smart configurator): it finds the
/// vendor's configuration project in a source folder and reads the device that the project is
/// configured for. The BSP of a project that uses it is the one device, made by BspTranslator.
/// </summary>
public abstract class BspEngine
{
	/// <summary>
	/// The ID that an embedded profile names the translator by (EmbeddedProfile.BSPTranslatorID).
	/// </summary>
	public abstract string ID { get; }

	/// <summary>
	/// Looks for the vendor's configuration project in the directory (the import of a folder asks
	/// each translator and takes the best match).
	/// </summary>
	public abstract ProjectMatchResult AnalyzeImportableDirectory(string directory);

	/// <summary>
	/// The device that the vendor's configuration project at location.FilePath is configured for,
	/// with its sources, flags and memories.
	/// </summary>
	public abstract MCU LoadMCU(FilePathInfo location);

	/// <summary>
	/// Makes the BSP's CMake rules (BSP.cmake, which the CMake configuration writes into
	/// location.Name) from the vendor's configuration project at location.FilePath.
	/// </summary>
	public abstract TranslationResult Translate(FilePathInfo location);

	/// <summary>
	/// The CMake cache variables that the translated BSP of this version needs.
	/// </summary>
	public abstract System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> TranslateDefines(string version);

	/// <summary>
	/// What the translator can do to bring the BSP of the project in the context up to date, in
	/// that mode (the output goes to log); none for a translator that has nothing to do.
	/// </summary>
	public virtual System.Collections.Generic.IEnumerable<BspUpdateTask> GetUpdateTasks(System.Windows.Forms.IWin32Window owner, BspUpdateContext context, BspUpdateMode mode, BuildEnvironment2 log)
	{
		return new BspUpdateTask[0];
	}

	public struct TranslationResult
	{
		/// <summary>
		/// The text of BSP.cmake; null when there is nothing to write.
		/// </summary>
		public string CMakeContents;
	}
}
