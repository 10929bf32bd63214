using System;
using System.Collections.ObjectModel;
using System.Linq;
using ZalmeZa.Terminal.LowLevel;

namespace BSPEngine
{
	/// <summary>
	/// Keeps a bound list of serial ports in step with the ports present on this machine.
	/// </summary>
	public static class COMPortCollection
	{
		/// <summary>
		/// Scans the ports: new ones are added, ports still present keep their entries (so a
		/// selection stays), and ports that are gone are removed unless
		/// keepAbsentPorts is set.
		/// </summary>
		public static void UpdateCOMPortCollection(this ObservableCollection<COMPortWrapper> ports, bool keepAbsentPorts)
		{
			var present = LowLevelSerialPortScanner.EnumerateSerialPortsNative();

			if (!keepAbsentPorts)
			{
				foreach (var gone in ports.Where(p => !present.Any(n => string.Equals(n.Port, p.Port.Port, StringComparison.OrdinalIgnoreCase))).ToArray())
					ports.Remove(gone);
			}

			foreach (var port in present)
				if (!ports.Any(p => string.Equals(p.Port.Port, port.Port, StringComparison.OrdinalIgnoreCase)))
					ports.Add(new COMPortWrapper(port));
		}
	}
}
