using System;

namespace VisualGDB.Wizard.Portable.Embedded
{
    /// <summary>
    /// What the embedded project wizard remembers between runs (a chunk of the user's preferences).
    /// </summary>
    [ClassLabel("Wizards/Embedded")]
    public class EmbeddedProjectWizardPreferences : ToolchainAwareWizardPreferences
    {
        /// <summary>
        /// Whether a project made by a smart configurator references the embedded CMake framework.
        /// </summary>
        public bool UseDravidorCMakeFramework = true;

        /// <summary>
        /// One device that a project was made for (DeviceFavoriteStore.GetRecord).
        /// </summary>
        public class HistoricalRecord
        {
            /// <summary>
            /// The serial number of the debug probe used with the device; empty when not known.
            /// </summary>
            public string InterfaceID;
            public DateTime LastUsed;
        }
    }
}
