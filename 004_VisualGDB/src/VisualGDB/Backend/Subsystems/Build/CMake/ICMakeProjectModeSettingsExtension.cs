using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// Settings that an SDK-specific project mode (Android, ESP-IDF, nRF Connect, ...) adds to the
	/// CMake project mode. A class rather than an interface, so that the Extension field of the
	/// project mode settings can be written to the settings file; each kind is named here for the
	/// XML serializer.
	/// </summary>
	[XmlInclude(typeof(CMakeBuildSubsystemSettings.AndroidSettings))]
	[XmlInclude(typeof(CMakeBuildSubsystemSettings.ESPIDFSettings))]
	[XmlInclude(typeof(CMakeBuildSubsystemSettings.NRFConnectSettings))]
	[XmlInclude(typeof(VisualGDB.Integration.RaspberryPi.Subsystems.PicoSDKSettingsExtension))]
	public abstract class ICMakeProjectModeSettingsExtension
	{
	}
}
