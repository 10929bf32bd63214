using System.Collections.Generic;
using Serial = VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial;

namespace ZalmeZa.Terminal.LowLevel
{
	/// <summary>
	/// The settings file of the serial ports (see SettingsStore): one entry per port.
	/// </summary>
	public class LowLevelTerminalSettingsCollection
	{
		public Serial[] SerialPorts;

		/// <summary>
		/// The entries by port name; an entry without a port name is left out, and of two entries
		/// for one port the later one counts.
		/// </summary>
		public Dictionary<string, Serial> ToDictionary()
		{
			var result = new Dictionary<string, Serial>();
			foreach (var port in SerialPorts ?? new Serial[0])
				if (!string.IsNullOrEmpty(port?.ComPortName))
					result[port.ComPortName] = port;
			return result;
		}
	}
}
