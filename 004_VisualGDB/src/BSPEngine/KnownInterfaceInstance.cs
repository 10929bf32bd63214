namespace BSPEngine
{
	/// <summary>
	/// A debug probe found on this computer through one of the interfaces a debug method supports.
	/// </summary>
	public class KnownInterfaceInstance
	{
		/// <summary>
		/// The USB device (or, for a serial-port probe, the port's device) that was found.
		/// </summary>
		public USBDeviceReference Device;
		/// <summary>
		/// The interface of the debug method that the device was matched against.
		/// </summary>
		public ProgrammingInterface Interface;
		/// <summary>
		/// The object the interface was registered with (UsbDeviceLocator.AddInterface).
		/// </summary>
		public object Context;
		/// <summary>
		/// The number of the COM port for a serial-port (CDC) probe; null for other probes.
		/// </summary>
		public int? COMPortNumber;
	}
}
