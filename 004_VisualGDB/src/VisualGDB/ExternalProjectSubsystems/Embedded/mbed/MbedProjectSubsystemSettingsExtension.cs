using VisualGDB.Backend.Subsystems;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    /// <summary>
    /// The per-configuration project settings of an mbed project: the COM port that the device
    /// reports its test results on.
    /// </summary>
    public class MbedProjectSubsystemSettingsExtension : ProjectSubsystemSettingsExtensionBase
    {
        public string COMPort;
    }
}
