/*
 * Exposes the same remote file system server metric array that the per-project statistics object
 * shows.
 */
namespace GalleRio.CppEngine
{
	public interface IRemoteFSServerStatisticsProvider
	{
		RemoteFSServerStatisticalMetric[] Metrics { get; }
	}
}
