/*
 * Declares the data sources behind advanced realtime watches. A factory turns an
 * AdvancedWatchRequest into a watch item. Three source kinds supply typed records for a
 * start-and-size window and raise property-change notifications: resource occupancy, events and
 * scalar values. Time units format raw long values, and the second version can also adjust tick
 * spacing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Windows.Controls;
using System.Windows.Media;

namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IAdvancedWatchFactory
	{
		IAdvancedWatchItem CreateWatch(AdvancedWatchRequest request);
	}

	public interface IResourceOccupancyDataSource : IRealTimeWatchDataSource, ITimedDataSource, INotifyPropertyChanged
	{
		/// <summary>
		/// start and size are both ulong; each source returns its own record type for the same kind
		/// of window.
		/// </summary>
		IEnumerable<ResourceOccupancyRecord> GetRecords(ulong start, ulong size);
		Brush NormalBrush { get; }
		Brush MergedBrush { get; }
		Brush TextBrush { get; }
	}

	public interface IRealtimeEventSource : IRealTimeWatchDataSource, ITimedDataSource, INotifyPropertyChanged
	{
		IEnumerable<RealtimeEventRecord> GetRecords(ulong start, ulong size);
	}

	public interface IScalarRealtimeDataSource : IRealTimeWatchDataSource, ITimedDataSource, INotifyPropertyChanged
	{
		IEnumerable<ScalarRealtimeRecord> GetRecords(ulong start, ulong size);
		/// <summary>
		/// Bounds reported by the source, given alongside the brush and DisplayStyle used to draw
		/// the values.
		/// </summary>
		double MinimumValue { get; }
		double MaximumValue { get; }
		Brush NormalBrush { get; }
		ScalarDataDisplayStyle DisplayStyle { get; }
	}

	/// <summary>
	/// Adds double-click handling to the scalar source and lists the same base interfaces again.
	/// </summary>
	public interface IScalarRealtimeDataSource2 : IScalarRealtimeDataSource, IRealTimeWatchDataSource, ITimedDataSource, INotifyPropertyChanged
	{
		void HandleDoubleClick(HandleDoubleClickArgs args);
	}

	public interface IRealTimeTimeUnit
	{
		string SelectableName { get; }
		/// <summary>
		/// Turns a raw long value into display text for this unit.
		/// </summary>
		string FormatValue(long rawValue);
	}

	public interface IRealTimeTimeUnit2 : IRealTimeTimeUnit
	{
		/// <summary>
		/// The three tick values are passed by ref, so an implementation can change the first large
		/// tick and both spacings in place.
		/// </summary>
		void FilterTickValues(ref long firstLargeTick, ref long largeTickDistance, ref long smallTickDistance);
	}
}
