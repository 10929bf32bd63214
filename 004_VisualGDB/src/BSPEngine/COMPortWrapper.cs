namespace BSPEngine
{
	/// <summary>
	/// A serial port as the port lists of the raw terminal show it: its name, with the device's
	/// description where it is known.
	/// </summary>
	public class COMPortWrapper
	{
		public COMPortInfo Port { get; }

		public COMPortWrapper(COMPortInfo port)
		{
			Port = port;
		}

		public override string ToString() => string.IsNullOrEmpty(Port.Description) ? Port.Port : Port.Port + " (" + Port.Description + ")";
	}
}
