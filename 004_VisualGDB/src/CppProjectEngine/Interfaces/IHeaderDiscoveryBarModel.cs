/*
 * Top bar model for header discovery. It reports status and whether a search is running, switches
 * view modes, and holds the missing headers and discovered directories. Callers can cancel in a
 * chosen mode, ignore files or directories either persistently or not, reset and retry, add search
 * directories, and commit or add selected directories under an add context.
 */
using MeldeTia.Trees.Presentable;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IHeaderDiscoveryBarModel : ITopSourceBarModel
	{
		string StatusText { get; }
		bool IsActiveSearchInProgress { get; }
		string ReviewButtonText { get; }
		HeaderDiscoveryViewMode ViewMode { get; set; }
		void Cancel(HeaderDiscoveryCancelMode mode);
		void IgnoreSourceFiles(string fileNameIfIgnoringSpecificFile, bool persistent);
		void ResetCacheAndRetry();
		void AddNewSearchDirectory(string dir, bool recursive);
		void IgnoreDirectory(string originalDirectory, bool persistent);
		void AddSelectedDirectoriesToSettings(DiscoveredHeaderDirectoryAddContext context);
		void CommitSuggestions();

		DiscoveredHeaderDirectoryAddContext[] DirectoryAddContexts { get; }
		MissingHeaderFileList MissingHeaders { get; }
		DiscoveredHeaderDirectoryList DiscoveredDirectories { get; }
		IHighLevelHeaderDiscoveryTip HighLevelTip { get; }
	}
}
