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
}
