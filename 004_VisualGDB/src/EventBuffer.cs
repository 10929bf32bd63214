using System;
using System.Collections.Generic;
using System.ComponentModel;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// The events (a timestamp and a message each) that a real-time watch reports, kept in time order.
/// </summary>
public class EventBuffer : IRealtimeEventSource
{
	readonly TimeOrderedRecords<RealtimeEventRecord> _Records = new TimeOrderedRecords<RealtimeEventRecord>(r => r.Timestamp);
	readonly string _EmptyMessage;

	public EventBuffer(string emptyMessage)
	{
		_EmptyMessage = emptyMessage;
	}

	public string EmptyMessage => _EmptyMessage;

	public event EventHandler DataUpdated;
	public event PropertyChangedEventHandler PropertyChanged;

	public TimeBounds Bounds => _Records.Bounds;

	public void AddRecord(ulong timestamp, string message)
	{
		_Records.Add(new RealtimeEventRecord { Timestamp = timestamp, Message = message });
		DataUpdated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The events within [start, start + size], in time order.
	/// </summary>
	public IEnumerable<RealtimeEventRecord> GetRecords(ulong start, ulong size)
	{
		return _Records.GetRange(start, size);
	}

	public void DiscardCollectedData()
	{
		_Records.Clear();
		DataUpdated?.Invoke(this, EventArgs.Empty);
	}
}
