using VisualTTY.DeviceTerminal;

namespace VisualGDB
{
	/// <summary>
	/// The raw terminal of a project (its COM port or TCP connection and display options) with
	/// what the project adds: whether the terminal opens after the program is loaded into the
	/// device, and whether it stays connected after the debug session ends.
	/// </summary>
	public class DeviceTerminalSettingsEx : DeviceTerminalSettings
	{
		public bool ShowAfterProgramming { get; set; }
		public bool KeepOpenAfterExit { get; set; }
	}
}
