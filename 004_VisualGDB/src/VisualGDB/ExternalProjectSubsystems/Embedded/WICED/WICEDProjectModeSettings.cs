/*
 * Adds to the advanced project mode settings a header scan mode from the ESP-IDF enumeration, set
 * to SourceDirs by default.
 */
namespace VisualGDB.ExternalProjectSubsystems.Embedded.WICED
{
	public class WICEDProjectModeSettings : AdvancedProjectModeSettingsBase
	{
		public VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.HeaderScanMode HeaderScanMode = VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.HeaderScanMode.SourceDirs;
	}
}
