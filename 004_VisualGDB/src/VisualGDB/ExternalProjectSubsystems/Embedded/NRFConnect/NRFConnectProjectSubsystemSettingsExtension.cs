using VisualGDB.Backend.Subsystems;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect
{
    /// <summary>
    /// The per-configuration (per-platform) settings of an nRF Connect project: the board it is
    /// built for and its device tree overlay files (relative to the project's directory).
    /// </summary>
    public class NRFConnectProjectSubsystemSettingsExtension : ProjectSubsystemSettingsExtensionBase
    {
        public string BoardName;
        public string[] OverlayFiles;
    }
}
