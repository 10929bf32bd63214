namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Debugger
{
	/// <summary>
	/// The configuration of the Xilinx debug method (the debug method's configuration element in
	/// the project's debug settings): the hardware server that XSCT connects to for the JTAG cable.
	/// </summary>
	public class XilinxDebugSettings
	{
		/// <summary>
		/// The hardware server's URL (such as "tcp:localhost:3121"); empty to let XSCT start and use
		/// a server on this computer.
		/// </summary>
		public string HardwareServerURL;
	}
}
