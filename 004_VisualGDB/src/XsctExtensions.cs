using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Debugger;

/// <summary>
/// The work that the project runs through its XSCT session beside the workspace commands.
/// </summary>
public static class XsctExtensions
{
	/// <summary>
	/// Connects XSCT to the hardware server of the debug settings and loads the bitstream into the
	/// FPGA; a failed step throws with what XSCT printed.
	/// </summary>
	public static void ProgramFPGA(XsctSession session, string bitstreamFile, XilinxDebugSettings settings)
	{
		if (string.IsNullOrEmpty(settings?.HardwareServerURL))
			session.RunCommand("connect");
		else
			session.RunCommand("connect -url " + XsctSession.Quote(settings.HardwareServerURL));
		session.RunCommand("fpga -file " + XsctSession.Quote(bitstreamFile));
	}
}
