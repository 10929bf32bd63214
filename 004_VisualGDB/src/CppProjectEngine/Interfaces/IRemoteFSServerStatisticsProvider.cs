/*
 * Exposes an array of statistical metrics for a remote FS server.
 */
using GalleRio.CppEngine;
namespace CppProjectEngine.Interfaces
{
	public interface IRemoteFSServerStatisticsProvider
	{
		RemoteFSServerStatisticalMetric[] Metrics { get;}
	}
}
