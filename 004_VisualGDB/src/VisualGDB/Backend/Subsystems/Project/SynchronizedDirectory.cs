using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// A directory of a Linux project that is uploaded to a remote machine at the times that
	/// Triggers names (a project that references this one uploads it too before debugging).
	/// </summary>
	public class SynchronizedDirectory
	{
		/// <summary>
		/// Tells one entry from another when a list of them is updated.
		/// </summary>
		public string UniqueID;
		/// <summary>
		/// Whether the entry is the project's own or comes from the device it targets.
		/// </summary>
		public SyncSourceTypes Source;
		public DirectorySyncTriggers Triggers;
		/// <summary>
		/// The upload itself; null uploads nothing.
		/// </summary>
		public SourceTransferAction TransferAction;
	}
}
