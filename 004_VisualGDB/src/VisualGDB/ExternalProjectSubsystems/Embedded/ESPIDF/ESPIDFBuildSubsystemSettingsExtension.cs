using VisualGDB.Backend.Subsystems;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
    /// <summary>
    /// The per-configuration build settings of an ESP-IDF project that is built with make: the
    /// build directory (BUILD_DIR_BASE) and the sdkconfig file (SDKCONFIG) of the configuration,
    /// both relative to the project directory.
    /// </summary>
    public class ESPIDFBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
    {
        public string OutputSubdirectory;
        public string SDKConfigFile;
    }
}
