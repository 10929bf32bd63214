/*
 * Declares the model behind a top bar that drives header discovery. Callers issue commands that
 * change the search scope or the settings, and read the status, mode and result lists to draw the
 * bar. It inherits periodic updates and disposal from the source bar model.
 */
namespace GalleRio.CppEngine
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface IHeaderDiscoveryBarModel : ITopSourceBarModel
	{
		void Cancel(HeaderDiscoveryCancelMode mode);
		void IgnoreSourceFiles(string fileNameIfIgnoringSpecificFile, bool persistent);
		void ResetCacheAndRetry();
		void AddNewSearchDirectory(string dir, bool recursive);
		void IgnoreDirectory(string originalDirectory, bool persistent);
		void AddSelectedDirectoriesToSettings(DiscoveredHeaderDirectoryAddContext context);
		void CommitSuggestions();
		string StatusText { get; }
		bool IsActiveSearchInProgress { get; }
		string ReviewButtonText { get; }
		/// <summary>
		/// ViewMode is the only writable property here; the others are read-only views of the
		/// discovery state.
		/// </summary>
		HeaderDiscoveryViewMode ViewMode { get; set; }
		DiscoveredHeaderDirectoryAddContext[] DirectoryAddContexts { get; }
		MissingHeaderFileList MissingHeaders { get; }
		DiscoveredHeaderDirectoryList DiscoveredDirectories { get; }
		IHighLevelHeaderDiscoveryTip HighLevelTip { get; }
	}
}
