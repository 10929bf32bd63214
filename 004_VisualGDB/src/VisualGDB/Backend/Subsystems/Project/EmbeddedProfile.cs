using System.Xml.Serialization;
using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// The device profile of an embedded project: the file that
	/// EmbeddedProjectSubsystemSettings.EmbeddedProfileFile names, or one made from the project's
	/// CMake data or a quick-debug preset. It says which BSP, device, toolchain, frameworks and test
	/// framework the project uses, with the values of their configurable properties.
	/// </summary>
	public class EmbeddedProfile
	{
		public string ToolchainID;
		public string ToolchainVersion;

		public string BspID;
		public string BspVersion;
		/// <summary>
		/// A BSP that is not installed but stands at this path, relative to the project directory.
		/// </summary>
		public string RelativeBSPPath;
		/// <summary>
		/// The subdirectory of the project where the files of an in-place BSP are.
		/// </summary>
		public string BSPSubdirectory;
		public string BSPSourceFolderName;
		/// <summary>
		/// The translator that makes the BSP from a vendor's device package, where there is one.
		/// </summary>
		public string BSPTranslatorID;
		/// <summary>
		/// The BSP that the translator made from the vendor's project when the project was
		/// loaded (BspContext); not saved with the profile.
		/// </summary>
		[XmlIgnore]
		public BspTranslator ExternalBSPTranslator;
		public string OriginatingBSP;

		public string McuID;
		/// <summary>
		/// Relative to the BSP directory where the file is inside it, else absolute.
		/// </summary>
		public string MCUDefinitionFile;
		public PropertyDictionary MCUProperties;
		public string MCUMakFile;
		/// <summary>
		/// The device itself, for BSPs that hold it in the project rather than in a package.
		/// </summary>
		public MCU InPlaceMCU;
		public string ARMClangProcessor;
		public string EditableLinkerScriptFile;
		/// <summary>
		/// Memories of the board beyond the device's own (BspContext.GetMemoryMap adds them).
		/// </summary>
		public ExtraMemory[] ExtraMemories;

		public string[] ReferencedFrameworks;
		public PropertyDictionary FrameworkProperties;

		public string TestFrameworkID;
		public PropertyDictionary TestFrameworkProperties;

		/// <summary>
		/// The other tool's project that this project was imported from; null for a project that
		/// was not imported.
		/// </summary>
		public ImportedProjectProfile ImportedProject;

		/// <summary>
		/// A copy whose own fields can be changed (the toolchain of the project's build settings)
		/// while the instance it was made from stays as it was.
		/// </summary>
		public EmbeddedProfile Clone()
		{
			return (EmbeddedProfile)MemberwiseClone();
		}
	}
}
