using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// A real-time watch of one expression whose data is a list of occupancy intervals (a function's
/// run times, a mutex held by a thread, overflow marks), kept in the order of their start times.
/// </summary>
public class ExpressionDataProviderBase : IRealtimeDataProvider, IResourceOccupancyDataSource
{
	readonly TimeOrderedRecords<ResourceOccupancyRecord> _Records = new TimeOrderedRecords<ResourceOccupancyRecord>(r => r.Start, r => r.Start + r.Length);
	bool _Paused;

	/// <summary>
	/// The name of the single data source the provider offers.
	/// </summary>
	public string Label = "Resource occupancy";
	public string DefaultMessage;
	// Kept as ARGB rather than a Color field, so that classes holding a provider load where the WPF
	// assemblies are missing (the tests under Mono); Colors.Blue at first.
	uint _Argb = 0xFF0000FF;
	public Color Color
	{
		get => Color.FromArgb((byte)(_Argb >> 24), (byte)(_Argb >> 16), (byte)(_Argb >> 8), (byte)_Argb);
		set => _Argb = (uint)value.A << 24 | (uint)value.R << 16 | (uint)value.G << 8 | value.B;
	}

	public ExpressionDataProviderBase(string expression)
	{
		OriginalExpression = expression;
	}

	public string OriginalExpression { get; private set; }

	public RealtimeDataSourceType[] SupportedSources => new[] { new RealtimeDataSourceType { Name = Label } };

	public int SelectedSourceIndex { get; set; }

	public IRealTimeWatchDataSource SelectedDataSource => this;

	public virtual bool Paused
	{
		get => _Paused;
		set
		{
			if (_Paused == value)
				return;
			_Paused = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Paused)));
			PausedChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public event EventHandler PausedChanged;
	/// <summary>
	/// Raised when the watch is deleted, so that its owner stops feeding it.
	/// </summary>
	public event EventHandler Disposed;
	public event PropertyChangedEventHandler PropertyChanged;
	public event EventHandler DataUpdated;

	public string EmptyMessage => DefaultMessage;

	public Brush NormalBrush => new SolidColorBrush(Color);
	/// <summary>
	/// Intervals too short to draw apart are drawn as one block in a paler shade.
	/// </summary>
	public Brush MergedBrush => new SolidColorBrush(Color.FromArgb(128, Color.R, Color.G, Color.B));
	public Brush TextBrush => Brushes.White;

	public TimeBounds Bounds => _Records.Bounds;

	/// <summary>
	/// Records arrive in time order; one that starts before the last is placed by its start time.
	/// </summary>
	public void AddRecord(ResourceOccupancyRecord record)
	{
		_Records.Add(record);
		DataUpdated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The intervals that overlap [start, start + size], in the order of their start times.
	/// </summary>
	public IEnumerable<ResourceOccupancyRecord> GetRecords(ulong start, ulong size)
	{
		return _Records.GetRange(start, size);
	}

	public void DiscardCollectedData()
	{
		_Records.Clear();
		DataUpdated?.Invoke(this, EventArgs.Empty);
	}

	public virtual void Dispose()
	{
		Disposed?.Invoke(this, EventArgs.Empty);
	}
}
