namespace VisualGDB.Backend.Subsystems.Build.CMake
{
    /// <summary>
    /// The per-configuration CMake build settings of an ESP-IDF project: the sdkconfig file of the
    /// configuration (relative to the source directory), passed as SDKCONFIG with its ".defaults"
    /// file as SDKCONFIG_DEFAULTS.
    /// </summary>
    public class ESPIDFCMakeBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
    {
        public string SDKConfigFile;
    }
}
