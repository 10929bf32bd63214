using System.Xml.Serialization;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using VisualGDB.Backend.ProjectSystem;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDBExtensibility;
using VisualGDBExpressions;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	public class DebugSubsystemSettingsBase
	{
		/// <summary>
		/// Not serialized, so Extension is absent after the settings are read back from XML.
		/// </summary>
		[XmlIgnore]
		public DebugSubsystemSettingsExtensionBase Extension;

		public VisualGDBProjectHelpers.GDBStartup AdditionalStartupCommands;
		/// <summary>
		/// Initialized here so a freshly constructed instance never has null GDB settings.
		/// </summary>
		public GDBController.GDBSettings AdditionalGDBSettings = new GDBController.GDBSettings();
	}
}
