/*
 * Base debug settings serialized as XML: extra GDB startup commands and GDB settings are stored,
 * while the extension object is excluded.
 */
using System.Xml.Serialization;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	public class DebugSubsystemSettingsBase
	{
		[XmlIgnore]
		public DebugSubsystemSettingsExtensionBase Extension;

		public VisualGDBProjectHelpers.GDBStartup AdditionalStartupCommands;
		public GDBController.GDBSettings AdditionalGDBSettings = new GDBController.GDBSettings();
	}
}
