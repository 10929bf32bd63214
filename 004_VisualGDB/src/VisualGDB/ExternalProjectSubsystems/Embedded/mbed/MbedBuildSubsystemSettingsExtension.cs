using VisualGDB.Backend.Subsystems;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    /// <summary>
    /// The per-configuration build settings of an mbed project: the mbed target (MCU) that the
    /// configuration's platform builds for, as mbed names it (e.g. K64F).
    /// </summary>
    public class MbedBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
    {
        public string MCUName;
    }
}
