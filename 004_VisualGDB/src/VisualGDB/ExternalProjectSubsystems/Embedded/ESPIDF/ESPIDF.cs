/*
 * Declares plain settings holders for ESP-IDF projects: test timeouts and project-mode options,
 * with field initializers as each new instance's defaults.
 */
using System.Xml.Serialization;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
    public class ESPIDFTestSettings
    {
        public int InitializationTimeout = 30;
        public int DefaultTestTimeout = 60;
        public int ApptraceInitializationTimeout = 5;
        public int FinalizationTimeout = 5;
    }

    public class ESPIDFProjectModeSettings : AdvancedProjectModeSettingsBase
    {
        /// <summary>
        /// Kept as a raw XmlElement, so its content is not typed here.
        /// </summary>
        public System.Xml.XmlElement Configurations;

        public HeaderScanMode HeaderScanMode = HeaderScanMode.SourceDirs;
    }
}
