using System.Collections.Generic;
using BSPEngine;
using Dravidor.GUI.Portable.Services;
using VisualGDB.Backend.NewToolchainEngine;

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

	/// <summary>
	/// The values of the vendor tool's properties that the user set for earlier projects (the
	/// device page remembers them before it generates a project; a new query starts from them).
	/// </summary>
	public abstract ConfiguratorDefaults Defaults { get; }

	/// <summary>
	/// The vendor tool's configurable properties for a new project built with the toolchain, the
	/// values they have (values, or the remembered ones when null), and the state of the tool; a
	/// missing tool is reported in the result, not thrown.
	/// </summary>
	public abstract ConfiguratorQueryResult QueryConfigurator(ManagedToolchain toolchain, Dictionary<string, string> values, BuildEnvironment2 log);

	/// <summary>
	/// Makes a new configuration project of the vendor tool in options.Label (the project
	/// directory) for the project named options.Location with the property values
	/// options.Properties, and returns the project found there afterwards.
	/// </summary>
	public abstract ProjectMatchResult GenerateProject(PortableGUIService gui, NamedOptionSet options);

	public struct TranslationResult
	{
		/// <summary>
		/// The text of BSP.cmake; null when there is nothing to write.
		/// </summary>
		public string CMakeContents;
	}
}
