using BSPEngine;

/// <summary>
/// The external BSP of an embedded project (EmbeddedProfile.ExternalBSPTranslator): the device
/// that a vendor's configuration project gives through its translator, as a BSP of that one
/// device. The device is read from the project once and kept.
/// </summary>
public class BspTranslator
{
	public readonly BspEngine Translator;
	/// <summary>
	/// FilePath is the vendor's configuration project; Name, where set, the folder that the
	/// generated BSP files go to.
	/// </summary>
	public readonly FilePathInfo Output;
	public readonly string Version;

	MCU _TranslatedMCU;

	public BspTranslator(BspEngine translator, FilePathInfo output, string version)
	{
		Translator = translator;
		Output = output;
		Version = version;
	}

	public BspEngine Provider => Translator;

	MCU TranslatedMCU => _TranslatedMCU ?? (_TranslatedMCU = Translator.LoadMCU(Output));

	/// <summary>
	/// The translated device as a device of a BSP (the translator's ID and this version) for the
	/// toolchain, its files relative to the folder of the vendor's project.
	/// </summary>
	public LoadedBSP.LoadedMCU GetTranslatedMCU(LoadedToolchain toolchain)
	{
		var mcu = TranslatedMCU;
		if (mcu == null)
			return null;

		var bsp = new BoardSupportPackage { PackageID = Translator.ID, PackageVersion = Version, SupportedMCUs = new[] { mcu } };
		return LoadedBSP.SynthesizeForToolchain(toolchain, Output.FilePath == null ? null : Output.Directory, bsp).FindMCUByID(mcu.ID);
	}

	/// <summary>
	/// The translator's configurable properties for a new project with the toolchain (values: the
	/// values they have; null for the remembered ones), as BspEngine.QueryConfigurator gives them.
	/// </summary>
	public ConfiguratorQueryResult QueryConfigurator(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain, System.Collections.Generic.Dictionary<string, string> values, BuildEnvironment2 log)
	{
		return Translator.QueryConfigurator(toolchain, values, log);
	}

	/// <summary>
	/// The register definition file of the translated device; null when the device is another one.
	/// </summary>
	public string GetMcuDefinitionFile(string mcuID)
	{
		var mcu = TranslatedMCU;
		if (mcu == null || (mcuID != null && mcu.ID != mcuID))
			return null;
		return mcu.MCUDefinitionFile;
	}
}
