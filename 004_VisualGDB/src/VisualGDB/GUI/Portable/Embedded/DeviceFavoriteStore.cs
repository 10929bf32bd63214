using BSPEngine;
using VisualGDB.Wizard.Portable.Embedded;

namespace VisualGDB.GUI.Portable.Embedded
{
    /// <summary>
    /// Where the embedded wizard's device page keeps the devices a user picked before and the way
    /// it listed them last (WizardDeviceHistory keeps them in the registry).
    /// </summary>
    public interface DeviceFavoriteStore
    {
        /// <summary>
        /// The list the device page showed when it was last left; the page opens with it.
        /// </summary>
        MCUViewMode ViewMode { get; set; }

        /// <summary>
        /// Notes that a project was made for the device (with the serial number of its debug probe,
        /// if known).
        /// </summary>
        void RecordUsage(LoadedBSP.ConfiguredMCU mcu, string usbSerialNumber);

        /// <summary>
        /// When the device was last used; null for a device never picked.
        /// </summary>
        EmbeddedProjectWizardPreferences.HistoricalRecord GetRecord(LoadedBSP.LoadedMCU mcu);
    }
}
