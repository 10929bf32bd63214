using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// The values that a real-time watch reports over time (a queue's fill level, a custom graph),
/// kept in time order and drawn as a graph or bars.
/// </summary>
public class ChartDataSource : IScalarRealtimeDataSource
{
	readonly List<ScalarRealtimeRecord> _Records = new List<ScalarRealtimeRecord>();
	readonly string _EmptyMessage;
	readonly Color _Color;

	public ChartDataSource(string emptyMessage, Color color)
	{
		_EmptyMessage = emptyMessage;
		_Color = color;
	}

	public ScalarDataDisplayStyle DisplayStyle { get; set; }

	public string EmptyMessage => _EmptyMessage;

	public Brush NormalBrush => new SolidColorBrush(_Color);

	public event EventHandler DataUpdated;
	public event PropertyChangedEventHandler PropertyChanged;

	public double MinimumValue
	{
		get
		{
			lock (_Records)
			{
				double min = 0;
				for (int i = 0; i < _Records.Count; i++)
					if (i == 0 || _Records[i].Value < min)
						min = _Records[i].Value;
				return min;
			}
		}
	}

	public double MaximumValue
	{
		get
		{
			lock (_Records)
			{
				double max = 0;
				for (int i = 0; i < _Records.Count; i++)
					if (i == 0 || _Records[i].Value > max)
						max = _Records[i].Value;
				return max;
			}
		}
	}

	public TimeBounds Bounds
	{
		get
		{
			lock (_Records)
				return _Records.Count == 0 ? new TimeBounds() : new TimeBounds(_Records[0].Timestamp, _Records[_Records.Count - 1].Timestamp);
		}
	}

	/// <summary>
	/// message is shown with the value, or null.
	/// </summary>
	public void AddRecord(ulong timestamp, double value, string message)
	{
		var record = new ScalarRealtimeRecord { Timestamp = timestamp, Value = value, OptionalValueMessage = message };
		lock (_Records)
		{
			int index = _Records.Count;
			while (index > 0 && _Records[index - 1].Timestamp > timestamp)
				index--;
			_Records.Insert(index, record);
		}
		DataUpdated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The values recorded within [start, start + size], in time order.
	/// </summary>
	public IEnumerable<ScalarRealtimeRecord> GetRecords(ulong start, ulong size)
	{
		ulong end = start + size < start ? ulong.MaxValue : start + size;
		var result = new List<ScalarRealtimeRecord>();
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
