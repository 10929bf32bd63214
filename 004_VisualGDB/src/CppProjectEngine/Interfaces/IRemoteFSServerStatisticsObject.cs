/*
 * Per-project remote file system server statistics: metrics and cached directory snapshots,
 * recomputed on request, with change notification.
 */
using System.ComponentModel;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IRemoteFSServerStatisticsObject : INotifyPropertyChanged
	{
		string ProjectName { get; }
		RemoteFSServerStatisticalMetric[] Metrics { get; }
		CachedDirectorySnapshot[] CachedDirectories { get; }
		void RecomputeMetrics();
	}
}
