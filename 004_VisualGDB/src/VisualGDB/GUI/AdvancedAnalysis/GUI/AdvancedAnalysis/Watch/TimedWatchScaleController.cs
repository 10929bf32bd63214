using System;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	/// <summary>
	/// Shared by the scale, the bars and the overlays of one timed view: the span of logical time
	/// they show, the range the user highlighted, the unit of the labels and the source of the
	/// overflow markers. Each change raises an event so that the elements redraw.
	/// </summary>
	public class TimedWatchScaleController
	{
		RealTimeSpan _Span;
		RealTimeSpan? _HighlightedSpan;
		IRealTimeTimeUnit _TimeUnit;
		IResourceOccupancyDataSource _OverflowDataSource;

		public event EventHandler SpanChanged;
		public event EventHandler HighlightedSpanChanged;
		public event EventHandler OverflowDataSourceChanged;

		public RealTimeSpan Span
		{
			get => _Span;
			set
			{
				_Span = value;
				SpanChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Null when nothing is highlighted.
		/// </summary>
		public RealTimeSpan? HighlightedSpan
		{
			get => _HighlightedSpan;
			set
			{
				_HighlightedSpan = value;
				HighlightedSpanChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// A new unit changes every label, so the elements are told as for a new span.
		/// </summary>
		public IRealTimeTimeUnit TimeUnit
		{
			get => _TimeUnit;
			set
			{
				_TimeUnit = value;
				SpanChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public IResourceOccupancyDataSource OverflowDataSource
		{
			get => _OverflowDataSource;
			set
			{
				if (_OverflowDataSource == value)
					return;
				_OverflowDataSource = value;
				OverflowDataSourceChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The scale that maps mouse positions to logical coordinates for the whole view; null
		/// while no scale is shown.
		/// </summary>
		public ITimedWatchScalePresenter ScalePresenter { get; private set; }

		public void AttachScalePresenter(ITimedWatchScalePresenter presenter)
		{
			ScalePresenter = presenter;
		}
	}
}
