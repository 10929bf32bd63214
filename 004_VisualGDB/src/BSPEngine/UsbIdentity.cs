namespace BSPEngine
{
	/// <summary>
	/// A USB device that a programming interface of a debug method is recognized by: its vendor and
	/// product ID (hex, as the system's hardware IDs write them) and, for one function of a
	/// composite device, the interface number. VID "$CLASS" with PID "CDC" stands for any
	/// serial-port (CDC) device.
	/// </summary>
	public class UsbIdentity
	{
		public string VID;
		public string PID;
		public string Interface;

		public override string ToString() => $"{VID}:{PID}" + (string.IsNullOrEmpty(Interface) ? "" : ":" + Interface);
	}
}
