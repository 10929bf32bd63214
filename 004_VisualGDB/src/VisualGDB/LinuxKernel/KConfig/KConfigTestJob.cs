// Stand-in (named in the README): the test job of /testkconfig:. The KConfig reader of the Linux
// kernel projects that it tests is in no part, so running the job refuses with a message saying so.
using System;

namespace VisualGDB.LinuxKernel.KConfig
{
	/// <summary>
	/// A test of the KConfig reader on a Linux kernel tree (/testkconfig:&lt;job.xml&gt;).
	/// </summary>
	public class KConfigTestJob
	{
		/// <summary>
		/// The kernel source tree whose Kconfig files are read.
		/// </summary>
		public string KernelDirectory;

		public void Run()
		{
			// The KConfig reader of the Linux kernel projects is not in this build.
			throw new NotSupportedException("Cannot test the KConfig files of " + KernelDirectory + ": this build has no KConfig reader");
		}
	}
}
