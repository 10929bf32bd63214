using VisualGDB.Backend.Subsystems;
using VisualGDB.WPF.Embedded;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
    /// <summary>
    /// The build settings of an ESP-IDF project that is not built through CMake: the toolchain, and
    /// the ESP-IDF (or ESP-ADF) checkout of that toolchain that the project is built against.
    /// </summary>
    public class ESPIDFBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
    {
        public IDFCheckoutDatabase.IDFCheckout IDFCheckout;
    }
}
