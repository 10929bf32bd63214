using MeldeTia;
using VendorSDKManager.Backend.PicoSDK;

namespace VisualGDB.Integration.RaspberryPi.Project
{
	/// <summary>
	/// The PicoSDK rules file (PicoSDK.xml) as the SDK checkouts read it: beside the tools of the
	/// base rules, where the SDK is cloned from, which tag of the examples goes with an SDK version,
	/// and how a checkout's version is read from its version file.
	/// </summary>
	public class PicoSDKRules : PicoSDKRulesBase
	{
		static readonly XmlResource<PicoSDKRules> Resource = new XmlResource<PicoSDKRules>(new string[] { "PicoSDK.xml" });

		public static PicoSDKRules Instance => Resource.Value;

		public string SDKURL;
		/// <summary>
		/// The examples tag for an SDK version ({0}).
		/// </summary>
		public string ExampleTagFormat;
		/// <summary>
		/// Relative to the SDK directory.
		/// </summary>
		public string VersionFile;
		/// <summary>
		/// Matches a name/value line of the version file: group 1 is the name, group 2 the value.
		/// </summary>
		public SerializableRegex VersionAssignment;
		/// <summary>
		/// The version built from the values of the version file, as $(name).
		/// </summary>
		public string VersionFormat;
		/// <summary>
		/// The BSP ID that the devices of PicoSDK projects carry.
		/// </summary>
		public string BSPID;
		/// <summary>
		/// The device that a PicoSDK project's device is made from (its ID and SVD file are then
		/// taken from the board's header, see Devices).
		/// </summary>
		public BSPEngine.MCU MCUTemplate;
		/// <summary>
		/// The directory of the board headers (&lt;board&gt;.h), relative to the SDK directory.
		/// </summary>
		public string BoardSubdirectory;
		/// <summary>
		/// The functions that code coverage must not instrument in PicoSDK projects.
		/// </summary>
		public NonInstrumentableFunctionCollection NonInstrumentableFunctions;
		/// <summary>
		/// The SDK libraries that a project referencing the semihosting and profiler framework
		/// links in addition.
		/// </summary>
		public string ProfilerReferences;
		/// <summary>
		/// The SDK's libraries that a target can reference (offered by the reference editor of a
		/// Pico project's target).
		/// </summary>
		public SDKComponent[] SDKComponents;
		/// <summary>
		/// The edits of SDK files that a Pico project can apply to its SDK checkout, by ID.
		/// </summary>
		public SDKPatch[] SDKPatches;

		public class SDKComponent
		{
			/// <summary>
			/// The CMake target of the library (the name target_link_libraries takes).
			/// </summary>
			public string TargetName;
			public string UserFriendlyName;
		}

		/// <summary>
		/// Lines inserted around the first line of File (relative to the SDK directory) that is Line
		/// or AlternateLine (compared without the indentation); the inserted lines take that line's
		/// indentation. KeyLine picks the inserted line whose presence shows that the patch is
		/// applied: an index into LinesAfter, or, when negative, counted back from the end of
		/// LinesBefore.
		/// </summary>
		public struct SDKPatch
		{
			public string ID;
			public string File;
			public string Line;
			public string AlternateLine;
			public int KeyLine;
			public string[] LinesBefore;
			public string[] LinesAfter;
		}
	}
}
