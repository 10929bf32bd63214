/*
 * Include or exclude action for quick sync, stored as 0 and 1.
 */
using MeldeTia.Text;
using MeldeTia.Tools;

namespace ManagedLibSSH2.QuickSync
{
	public enum QuickSyncAction
	{
		Include = 0,
		Exclude = 1,
	}
}
