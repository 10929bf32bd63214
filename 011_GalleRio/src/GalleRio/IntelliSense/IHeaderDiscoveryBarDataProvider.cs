/*
 * Supplies a header-discovery bar with its status text and current state. It also provides
 * observable lists of missing headers and discovered directories, a directory add mode, and
 * whether build settings may change.
 */
using System.Collections.ObjectModel;
using System.Reflection;

namespace GalleRio.IntelliSense
{
	[Obfuscation(Exclude = true)]
	public enum HeaderDiscoveryState
	{
		Inactive,
		DoneWithNoMissing,
		DoneWithMissing,
		Searching
	}

	[Obfuscation(Exclude = true)]
	public interface IHeaderDiscoveryBarDataProvider
	{
		string StatusText { get; }
		ObservableCollection<MissingHeaderFileEntry> MissingFileEntries { get; }
		ObservableCollection<DiscoveredDirEntry> DiscoveredDirEntries { get; }
		HeaderDiscoveryState CurrentState { get; }
		int DirectoryAddMode { get; set; }
		bool CanModifyBuildSettings { get; }
	}
}
