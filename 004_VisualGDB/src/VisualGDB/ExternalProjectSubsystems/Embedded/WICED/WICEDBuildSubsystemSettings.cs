using VisualGDB.Backend.Subsystems;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.WICED
{
	/// <summary>
	/// The build settings of a WICED project (WicedBuildSubsystem.Settings): the WICED SDK that
	/// builds it and the arguments added to each make command it runs.
	/// </summary>
	public class WICEDBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
	{
		/// <summary>
		/// The WICED SDK's directory (its top Makefile builds every application of the SDK).
		/// </summary>
		public string SDKDirectory;

		public string ExtraMakeArgs;
	}
}
