namespace BSPEngine
{
	/// <summary>
	/// A serial port present on this machine: its name (COM3), the device's description and the
	/// device instance ID (where the USB serial number is read from). Default means not present.
	/// </summary>
	public struct COMPortInfo
	{
		public string Port;
		public string Description;
		public string InstanceID;
	}
}
