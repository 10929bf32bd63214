/*
 * Conditions for quick sync overwriting a target, numbered 0 to 3.
 */
using MeldeTia.Text;
using MeldeTia.Tools;

namespace ManagedLibSSH2.QuickSync
{
	public enum QuickSyncOverwriteTrigger
	{
		Always = 0,
		Stat = 1,
		LocalCache = 2,
		OnlyIfMissing = 3,
	}
}
