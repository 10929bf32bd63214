namespace VisualGDBExtensibility
{
	/// <summary>
	/// A directory to copy to a custom target (Upload) or from it.
	/// </summary>
	public class TransferRemoteDirectoryRequest
	{
		public bool Upload;
		public string LocalDirectory;
		public string RemoteDirectory;
	}
}
