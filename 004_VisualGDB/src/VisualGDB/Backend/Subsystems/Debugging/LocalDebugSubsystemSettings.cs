using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// Debugs the program with a GDB that runs on this machine.
	/// </summary>
	[XmlType("com.visualgdb.debug.local")]
	public class LocalDebugSubsystemSettings : DirectDebugSubsystemSettingsBase
	{
	}
}
