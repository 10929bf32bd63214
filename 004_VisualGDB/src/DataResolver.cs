using GardaTec.Graphs.Backend;

/// <summary>
/// Keeps the recorded time series of values by key (a full expression, a data set or link id):
/// a subscription writes samples to the series of its key, and series is what graphs read.
/// </summary>
public interface DataResolver
{
	SeriesSubscription CreateSubscription(string key, out ConnectionInfo series);
}
