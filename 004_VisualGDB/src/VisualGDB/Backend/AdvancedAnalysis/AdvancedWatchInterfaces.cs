/*
 * Contracts for advanced and real-time watch items in the debugger UI. Items expose their request
 * and row height; the extended form adds reparsing, error text and a StateChanged event. Timed
 * data sources report time bounds and raise DataUpdated; real-time sources add change notification
 * and discarding of data, and providers pick one of several sources by index and can pause
 * collection.
 */
using System;
using System.ComponentModel;

namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IAdvancedWatchItem
	{
		AdvancedWatchRequest Request { get; }
		bool IsEditable { get; }
		double RowHeight { get; set; }
		string AlternateLabelText { get; }
	}

	public interface IAdvancedWatchItem2 : IAdvancedWatchItem
	{
		bool CanReparse { get; }
		bool IsStale { get; }
		string ErrorText { get; }
		void Reparse();
		event EventHandler StateChanged;
	}

	public interface IAdvancedWatchItemWithTimedData
	{
		ITimedDataSource TimedDataSource { get; }
		event EventHandler TimedDataSourceChanged;
	}

	public interface ITimedDataSource
	{
		TimeBounds Bounds { get; }
		event EventHandler DataUpdated;
	}

	public interface IRealTimeWatchDataSource : ITimedDataSource, INotifyPropertyChanged
	{
		string EmptyMessage { get; }
		void DiscardCollectedData();
	}

	public interface IFixedMessageDataSource : IRealTimeWatchDataSource
	{
		string Message { get; }
	}

	public interface IRealtimeDataProvider : INotifyPropertyChanged, IDisposable
	{
		string OriginalExpression { get; }
		RealtimeDataSourceType[] SupportedSources { get; }
		int SelectedSourceIndex { get; set; }
		IRealTimeWatchDataSource SelectedDataSource { get; }
		bool Paused { get; set; }
		void DiscardCollectedData();
	}

	public struct RealtimeEventRecord
	{
		public ulong Timestamp;
		public string Message;
	}

	/// <summary>
	/// Persisted form of a real-time watch: its request, its row height and the chosen data
	/// source's name.
	/// </summary>
	public struct SavedRealTimeWatch
	{
		public RealtimeWatchRequest Request;
		public double Height;
		public string DataSourceName;
	}

	public enum ScalarDataDisplayStyle
	{
		Graph,
		Bar,
		Hexagon,
		BinaryGraph,
	}

	public struct ScalarRealtimeRecord
	{
		public ulong Timestamp;
		public double Value;
		public string OptionalValueMessage;
	}
}
