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
	readonly TimeOrderedRecords<ScalarRealtimeRecord> _Records = new TimeOrderedRecords<ScalarRealtimeRecord>(r => r.Timestamp);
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
			var records = _Records.ToList();
			double min = 0;
			for (int i = 0; i < records.Count; i++)
				if (i == 0 || records[i].Value < min)
					min = records[i].Value;
			return min;
		}
	}

	public double MaximumValue
	{
		get
		{
			var records = _Records.ToList();
			double max = 0;
			for (int i = 0; i < records.Count; i++)
				if (i == 0 || records[i].Value > max)
					max = records[i].Value;
			return max;
		}
	}

	public TimeBounds Bounds => _Records.Bounds;

	/// <summary>
	/// message is shown with the value, or null.
	/// </summary>
	public void AddRecord(ulong timestamp, double value, string message)
	{
		_Records.Add(new ScalarRealtimeRecord { Timestamp = timestamp, Value = value, OptionalValueMessage = message });
		DataUpdated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The values recorded within [start, start + size], in time order.
	/// </summary>
	public IEnumerable<ScalarRealtimeRecord> GetRecords(ulong start, ulong size)
	{
		return _Records.GetRange(start, size);
	}

	public void DiscardCollectedData()
	{
		_Records.Clear();
		DataUpdated?.Invoke(this, EventArgs.Empty);
	}
}
