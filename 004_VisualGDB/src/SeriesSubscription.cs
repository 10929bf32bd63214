using System;

/// <summary>
/// The writing end of a data set that a <see cref="DataResolver"/> keeps for one key: each sample
/// is added to it with its time. Disposing it releases the data set.
/// </summary>
public interface SeriesSubscription : IDisposable
{
	void UpdateValue(ScalarSample value);

	/// <summary>
	/// Starts the averaging of the following samples anew.
	/// </summary>
	void ResetAveraging();
}
