/*
 * Quick sync warning kinds, split into two numbered ranges.
 */
using MeldeTia.Text;
using MeldeTia.Tools;

namespace ManagedLibSSH2.QuickSync
{
	public enum QuickSyncWarningType
	{
		/// <summary>
		/// Values 0 to 6 cover failures while creating, deleting, linking or copying on the target.
		/// </summary>
		CannotCreateTargetDirectory = 0,
		CannotDeleteTargetFile = 1,
		CannotRemoveTargetDirectory = 2,
		CannotExpandRecursiveDirectorySymlink = 3,
		CreateSymlinkFailed = 4,
		CreateHardlinkFailed = 5,
		CopyFileFailed = 6,

		/// <summary>
		/// The second range starts at 128, so the two groups can be told apart by value alone; for
		/// example, 135 is StderrLine.
		/// </summary>
		UnreadableSourceSymlink = 128,
		UnreadableRemoteDirectory = 129,
		UnreadableLocalDirectory = 130,
		CannotUpdateLocalFile = 131,
		CannotCreateTargetFile = 132,
		CannotReadRemoteFile = 133,
		CannotReadLocalFile = 134,
		StderrLine = 135,
		UnknownRemoteAction = 136,
		CannotStatLocalSymlink = 137,
		RemoteOutputCorrupt = 138,
		RemoteCommandFailed = 139,
		SkippingUnsupportedPath = 140,
		UsingSlowEngine = 141,
	}
}
