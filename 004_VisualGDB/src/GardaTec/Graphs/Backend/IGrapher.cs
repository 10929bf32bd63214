using System;

namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// The kind of a graph series (SeriesSourceFactory.SeriesKindNames): its name, and how its X
	/// values convert to time. X of a scalar history is time; X of a static array is an index.
	/// </summary>
	public interface IGrapher
	{
		string KindName { get; }
		bool IsScalar { get; }

		/// <summary>
		/// The time of an X value, or null where X is not a time.
		/// </summary>
		TimeSpan? ToTimeSpan(double x);
	}
}
