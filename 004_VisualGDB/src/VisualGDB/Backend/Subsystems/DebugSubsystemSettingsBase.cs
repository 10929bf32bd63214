using System.Xml.Schema;
using System.Xml.Serialization;
using System.ServiceProcess;
using ZalmeZa;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems
{
	public class DebugSubsystemSettingsBase
	{
		/// <summary>
		/// Not written to XML, so an extension set at runtime never reaches the saved file.
		/// </summary>
		[XmlIgnore]
		public DebugSubsystemSettingsExtensionBase Extension;			//If this is not null, we should refrain from saving to the file. Instead, we should use the hardcoded extension.
		public VisualGDBProjectHelpers.GDBStartup AdditionalStartupCommands;	//Additional GDB startup commands (in addition to remote target settings and symbol file).
		/// <summary>
		/// Initialized here so deserializing a file without this element still leaves a usable
		/// settings object rather than null.
		/// </summary>
		public GDBController.GDBSettings AdditionalGDBSettings = new GDBController.GDBSettings();
	}
}
