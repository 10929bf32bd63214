using Dravidor.GUI.Portable.Legacy;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A custom target's transport that copies whole directories between this computer and the
	/// target.
	/// </summary>
	public interface IBulkTransferTarget
	{
		/// <summary>
		/// Copies the directory; the progress (if given) shows how far it got.
		/// </summary>
		void TransferDirectory(TransferRemoteDirectoryRequest request, IItemizedProgressReporter progress);
	}
}
