using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
    /// <summary>
    /// The per-configuration CMake build settings of an nRF Connect project: the Kconfig values
    /// that the configuration sets (the Debug configuration's debug optimizations) and the Kconfig
    /// file passed as CONF_FILE.
    /// </summary>
    public class NRFConnectCMakeBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
    {
        public PropertyDictionary ConfigurationOverride;
        public string ConfigurationFile;
    }
}
