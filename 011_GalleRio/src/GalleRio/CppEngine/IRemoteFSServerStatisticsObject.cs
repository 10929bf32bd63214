/*
 * Declares a per-project statistics object for the remote file system server. It raises change
 * notifications, so bound views can follow its metrics and cached directories.
 */
using System.ComponentModel;

namespace GalleRio.CppEngine
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface IRemoteFSServerStatisticsObject : INotifyPropertyChanged
	{
		string ProjectName { get; }
		RemoteFSServerStatisticalMetric[] Metrics { get; }
		void RecomputeMetrics();
		CachedDirectorySnapshot[] CachedDirectories { get; }
	}
}
