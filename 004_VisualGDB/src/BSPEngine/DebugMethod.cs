namespace BSPEngine
{
	/// <summary>
	/// A debug method that an embedded debug package (EDP.xml) offers, such as one debug probe.
	/// </summary>
	public class DebugMethod
	{
		public string ID;
		public string UserFriendlyName;

		/// <summary>
		/// The GDB stub that the method starts (its variables expanded from the system variables
		/// and the method's settings); none: GDB connects without one.
		/// </summary>
		public CommandLineToolLaunchInfo GDBStubCommand;

		/// <summary>
		/// The commands that GDB runs once it is connected to the stub.
		/// </summary>
		public string[] GDBStartupCommands;

		public AutoProgramProfile AutoProgramProfile;

		/// <summary>
		/// The debug probes that the method works with, each with the USB identities it is found by.
		/// </summary>
		public ProgrammingInterface[] SupportedInterfaces;

		/// <summary>
		/// What patching the FLASH memory gives this method (SoftwareBreakpoints: it has no
		/// unlimited breakpoints without it).
		/// </summary>
		public FLASHPatchingCapability FLASHPatchingCapability;

		public override string ToString() => UserFriendlyName ?? ID;
	}
}
