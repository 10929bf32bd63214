using System.Text.RegularExpressions;

namespace BSPEngine
{
	/// <summary>
	/// A framework (a library with its sources, include folders and settings) that a BSP or a
	/// framework package offers to the projects of its devices.
	/// </summary>
	public class EmbeddedFramework
	{
		public string ID;
		/// <summary>
		/// The ID that interchangeable frameworks share (one per device family, say); null when the
		/// framework has no alternatives.
		/// </summary>
		public string ClassID;
		public string UserFriendlyName;
		/// <summary>
		/// A regular expression over device IDs; null for a framework that suits every device.
		/// </summary>
		public string MCUFilterRegex;
		/// <summary>
		/// IDs (or class IDs) of the frameworks that must be referenced with this one.
		/// </summary>
		public string[] RequiredFrameworks;
		public string[] AdditionalSourceFiles;
		public string[] AdditionalHeaderFiles;
		public string[] AdditionalIncludeDirs;
		public string[] AdditionalPreprocessorMacros;
		/// <summary>
		/// Build variables that the framework defines for the projects using it.
		/// </summary>
		public SysVarEntry[] AdditionalSystemVars;
		/// <summary>
		/// Headers included before every source file of the project.
		/// </summary>
		public string[] AdditionalForcedIncludes;
		public PropertyList ConfigurableProperties;
		/// <summary>
		/// The configuration files that the framework generates from its property values.
		/// </summary>
		public string[] GeneratedConfigurationFiles;

		/// <summary>
		/// The installed package the framework was loaded from; null for a framework of a BSP.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public LoadedBSP.LoadedEFP RelatedEFP;

		/// <summary>
		/// The ID that a project's list of referenced frameworks holds for this one.
		/// </summary>
		public string IDForReferenceList => ClassID ?? ID;

		public bool IsCompatibleWithMCU(string mcuID)
		{
			return MCUFilterRegex == null || (mcuID != null && Regex.IsMatch(mcuID, MCUFilterRegex));
		}

		public override string ToString() => UserFriendlyName ?? ID;
	}
}
