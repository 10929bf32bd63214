using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using BSPEngine;

namespace ZalmeZa.Terminal.LowLevel
{
	/// <summary>
	/// Lists the serial ports present on this machine. The names come from the serial port
	/// driver; where the system's device list knows the port (the Ports device class), its
	/// description and device instance ID are added.
	/// </summary>
	public static class LowLevelSerialPortScanner
	{
		const string PortsClassGuid = "{4d36e978-e325-11ce-bfc1-08002be10318}";

		public static COMPortInfo[] EnumerateSerialPortsNative()
		{
			var result = new Dictionary<string, COMPortInfo>(StringComparer.OrdinalIgnoreCase);
			foreach (var name in SerialPort.GetPortNames())
				result[name] = new COMPortInfo { Port = name };

			try
			{
				using (var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE ClassGuid = '" + PortsClassGuid + "'"))
				{
					foreach (var device in searcher.Get())
					{
						// The device name ends with the port name: "USB Serial Device (COM3)".
						var name = device["Name"] as string;
						var match = Regex.Match(name ?? "", @"^(.*) \((COM[0-9]+)\)$");
						if (!match.Success)
							continue;

						result[match.Groups[2].Value] = new COMPortInfo
						{
							Port = match.Groups[2].Value,
							Description = match.Groups[1].Value,
							InstanceID = device["PNPDeviceID"] as string,
						};
					}
				}
			}
			catch
			{
				// No device list here (not Windows): the ports are listed by name only.
			}

			return result.Values.OrderBy(p => p.Port, StringComparer.OrdinalIgnoreCase).ToArray();
		}
	}
}
