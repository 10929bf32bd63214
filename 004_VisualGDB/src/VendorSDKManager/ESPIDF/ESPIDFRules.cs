using MeldeTia;

namespace VendorSDKManager.ESPIDF
{
	/// <summary>
	/// The ESP-IDF rules file (ESPIDF.xml): the Python-side tools each IDF version needs and where the
	/// requirement files, the SVD files, Git and the OpenOCD scripts are found.
	/// </summary>
	public class ESPIDFRules
	{
		public ESPIDFTool[] Tools;
		public string ConstraintFileURL;
		public string SVDRepositoryURL;
		public string RelativeGitPath;
		public SerializableRegex IDFVersionEnv;
		public SDKVersionDetector VersionDetection;
		public string[] DeviceEnumerationDirectories;
		public string OpenOCDSearchPath;
		/// <summary>
		/// The names of the targets that spiffs_create_partition_image makes for an image: the one
		/// that builds it and the one that programs it (the first group is the image's name).
		/// </summary>
		public SerializableRegex SPIFFSBuildTarget, SPIFFSProgramTarget;

		public class ESPIDFTool
		{
			public string Type;
			public bool WindowsOnly;
			public ESPIDFToolVersion[] Versions;
		}

		public class ESPIDFToolVersion
		{
			public string Version;
			public string URL;
			public string MinimumIDFVersion;
		}
	}
}
