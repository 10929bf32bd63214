using System.Text.RegularExpressions;

namespace BSPEngine
{
	/// <summary>
	/// A USB device present on this machine, as the system's device list names it: the hardware ID
	/// (USB\VID_0483&amp;PID_374B&amp;REV_0100&amp;MI_02) gives its vendor and product ID and the
	/// interface number of a composite device's function; the device instance ID is where the
	/// serial number is read from.
	/// </summary>
	public class USBDeviceReference
	{
		public readonly string UserFriendlyName;
		public readonly string HardwareID;
		public readonly string InstanceID;
		public readonly string VendorID;
		public readonly string ProductID;
		public readonly string Interface;
		public string SerialNumber;

		public USBDeviceReference(string userFriendlyName, string hardwareID, string instanceID)
		{
			UserFriendlyName = userFriendlyName;
			HardwareID = hardwareID;
			InstanceID = instanceID;
			VendorID = Field(hardwareID, "VID");
			ProductID = Field(hardwareID, "PID");
			Interface = Field(hardwareID, "MI");
		}

		static string Field(string hardwareID, string name)
		{
			var m = Regex.Match(hardwareID ?? "", @"(?:^|[\\&])" + name + @"_([0-9A-Fa-f]+)");
			return m.Success ? m.Groups[1].Value : null;
		}

		public override string ToString() => UserFriendlyName ?? InstanceID;
	}
}
