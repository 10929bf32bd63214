namespace MeldeTia
{
	/// <summary>
	/// The size of a copied directory tree, saved as XML next to the copy.
	/// </summary>
	public class DirectoryStatistics
	{
		public long TotalBytes;
		public int TotalFiles;
	}
}
