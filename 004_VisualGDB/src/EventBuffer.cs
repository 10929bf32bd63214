using System;
using System.Collections.Generic;
using System.ComponentModel;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// The events (a timestamp and a message each) that a real-time watch reports, kept in time order.
/// </summary>
public class EventBuffer : IRealtimeEventSource
{
	readonly List<RealtimeEventRecord> _Records = new List<RealtimeEventRecord>();
	readonly string _EmptyMessage;

	public EventBuffer(string emptyMessage)
	{
		_EmptyMessage = emptyMessage;
	}

	public string EmptyMessage => _EmptyMessage;

	public event EventHandler DataUpdated;
	public event PropertyChangedEventHandler PropertyChanged;

	public TimeBounds Bounds
	{
		get
		{
			lock (_Records)
				return _Records.Count == 0 ? new TimeBounds() : new TimeBounds(_Records[0].Timestamp, _Records[_Records.Count - 1].Timestamp);
		}
	}

	public void AddRecord(ulong timestamp, string message)
	{
		lock (_Records)
		{
			int index = _Records.Count;
			while (index > 0 && _Records[index - 1].Timestamp > timestamp)
				index--;
			_Records.Insert(index, new RealtimeEventRecord { Timestamp = timestamp, Message = message });
		}
		DataUpdated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The events within [start, start + size], in time order.
	/// </summary>
	public IEnumerable<RealtimeEventRecord> GetRecords(ulong start, ulong size)
	{
		ulong end = start + size < start ? ulong.MaxValue : start + size;
		var result = new List<RealtimeEventRecord>();
		lock (_Records)
		{
			foreach (var rec in _Records)
			{
				if (rec.Timestamp > end)
					break;
				if (rec.Timestamp >= start)
					result.Add(rec);
			}
		}
		return result;
	}

	public void DiscardCollectedData()
	{
		lock (_Records)
			_Records.Clear();
		DataUpdated?.Invoke(this, EventArgs.Empty);
	}
}
