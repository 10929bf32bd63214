using VisualGDB.Backend;

/// <summary>
/// The GDB session of an Android program: GDB talks to the gdbserver on the device x through a
/// port that adb forwards; further ports to the device (a test program's report socket) are
/// forwarded the same way.
/// </summary>
internal class AndroidTarget : GdbSession2
{
	/// <summary>
	/// The device that runs the program.
	/// </summary>
	public readonly AdbClient.Device x;

	public AndroidTarget(GDBController.GDBSettings settings, AdbClient.Device device)
		: base(settings, RegularExpressionCollection.BuildGDBSessionProfile())
	{
		x = device;
	}

	/// <summary>
	/// Connects GDB to the gdbserver through the local end of the port that adb forwards; false
	/// when GDB does not report the connection.
	/// </summary>
	public bool ConnectToPort(int localPort) => ExecuteMi(string.Format("-target-select remote :{0}", localPort), default(CommandOptions2))?.ResultClass == "^connected";
}
