namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// How a kernel extension is debugged over KDP (KEXTDebugSubsystemSettings.KDPSettings): the
	/// gdb that runs on the build Mac and its architecture, the kernel and the Kernel Debug Kit
	/// volume its symbols and macros come from, and what the session does once connected. With
	/// GDBServerTarget set, gdb connects to that gdbserver ("-target-select remote") instead of
	/// remote-kdp.
	/// </summary>
	public class KDPSettings
	{
		public string GDBPath = "gdb";
		public string Architecture = "x86_64";
		public string KernelPath = "/Volumes/KernelDebugKit/mach_kernel";
		public string KernelDebugVolumeLocation = "/Volumes/KernelDebugKit";
		public string GDBServerTarget;

		public bool LoadAppleSymbolsOnStart;
		public bool TrackModuleLoading = true;
		public bool StopOnKernelPanic = true;
		public bool FallbackToBreakpointsWithFileNameOnly;
	}
}
