namespace LanlaLix
{
	/// <summary>
	/// A profiling session as the user sets it up: its name, the folder its report goes to, and
	/// for a Linux program how it is run under Valgrind's callgrind.
	/// </summary>
	public class LanlaLixSettings
	{
		public string SessionName;
		public string SessionFileDirectory;
		/// <summary>
		/// Null when the session does not profile a Linux program.
		/// </summary>
		public LinuxProfilingSettings Linux;

		public class LinuxProfilingSettings
		{
			public LinuxProfilingMode Mode;
			/// <summary>
			/// The port of Valgrind's gdbserver (vgdb) that GDB connects to.
			/// </summary>
			public int GDBPort;
			/// <summary>
			/// Callers kept apart per function (--separate-callers); 0 for Valgrind's default.
			/// </summary>
			public int SeparateCallers;
			public string ExtraValgrindFlags;
		}
	}
}
