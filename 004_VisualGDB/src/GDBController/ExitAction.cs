/*
 * Debugger exit actions, each with display text. None is first and the default, and it leaves the
 * choice to GDB; the others kill, disconnect or detach.
 */
using MeldeTia.Settings;
using System.Linq;

namespace GDBController
{
  public enum ExitAction
	{
		[DisplayText("Let GDB decide automatically")]
		None,
		[DisplayText("Explicitly kill the process ('kill')")]
		KillApp,
		[DisplayText("Disconnect from the the target ('-target-disconnect')")]
		Disconnect,
		[DisplayText("Detach from the target ('-target-detach')")]
		Detach,
	}
}
