using System;
using System.Windows;
using System.Windows.Input;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	/// <summary>
	/// An element drawn against the visible span of its scale controller: _VirtualToScreenRatio
	/// maps logical time to pixels, and the element redraws when the span, its size or (for
	/// elements that show it) the highlighted range changes.
	/// </summary>
	public abstract class RealTimeScaledElementBase : FrameworkElement, ITimedContentPresenter
	{
		public static readonly DependencyProperty ScaleControllerProperty = DependencyProperty.Register("ScaleController", typeof(TimedWatchScaleController), typeof(RealTimeScaledElementBase),
			new PropertyMetadata(null, (s, e) => ((RealTimeScaledElementBase)s).OnScaleControllerChanged((TimedWatchScaleController)e.OldValue, (TimedWatchScaleController)e.NewValue)));

		public TimedWatchScaleController ScaleController { get { return (TimedWatchScaleController)GetValue(ScaleControllerProperty); } set { SetValue(ScaleControllerProperty, value); } }

		/// <summary>
		/// The controller whose span is shown; null while none is attached.
		/// </summary>
		protected TimedWatchScaleController VisibleSpan => ScaleController;

		/// <summary>
		/// Pixels per logical unit; 0 while the span is empty.
		/// </summary>
		protected double _VirtualToScreenRatio;

		protected virtual bool DisplaysHighlightedSpan => false;

		/// <summary>
		/// True when dragging over this element always moves the view instead of selecting a range.
		/// </summary>
		protected virtual bool ForceMoveOnDrag => false;

		protected virtual void OnScaleControllerChanged(TimedWatchScaleController oldController, TimedWatchScaleController newController)
		{
			if (oldController != null)
			{
				oldController.SpanChanged -= Controller_SpanChanged;
				oldController.HighlightedSpanChanged -= Controller_HighlightedSpanChanged;
			}
			if (newController != null)
			{
				newController.SpanChanged += Controller_SpanChanged;
				newController.HighlightedSpanChanged += Controller_HighlightedSpanChanged;
			}
			UpdateRatio();
			InvalidateVisual();
		}

		void UpdateRatio()
		{
			ulong size = VisibleSpan?.Span.Size ?? 0;
			_VirtualToScreenRatio = size == 0 ? 0 : ActualWidth / size;
		}

		void Controller_SpanChanged(object sender, EventArgs e)
		{
			UpdateRatio();
			InvalidateVisual();
		}

		void Controller_HighlightedSpanChanged(object sender, EventArgs e)
		{
			if (DisplaysHighlightedSpan)
				InvalidateVisual();
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			RebuildLayout();
		}

		/// <summary>
		/// Recomputes the scale and redraws, e.g. after the font of the labels changed.
		/// </summary>
		protected void RebuildLayout()
		{
			UpdateRatio();
			InvalidateVisual();
		}

		/// <summary>
		/// Lets the element move the logical coordinate x (an offset from spanStart) while the
		/// mouse moves over it, e.g. to snap to a nearby item. The base leaves it unchanged.
		/// </summary>
		protected virtual void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
		{
		}

		public void FilterMouseCoordinate(MouseEventArgs e, ref long x, out bool forceMoveOnDrag)
		{
			forceMoveOnDrag = ForceMoveOnDrag;
			FilterMouseMoveCoordinate(e, (long)(VisibleSpan?.Span.Start ?? 0), ref x);
		}

		/// <summary>
		/// The hint shown while the mouse is over the element, or null for none.
		/// </summary>
		public virtual object GetFloatingHint(MouseEventArgs e) => null;

		/// <summary>
		/// A double click on a scalar source that handles it is passed on with the timestamp under
		/// the mouse.
		/// </summary>
		public virtual void HandleMouseDoubleClick(MouseEventArgs e)
		{
			if (_VirtualToScreenRatio == 0 || !(DataContext is IScalarRealtimeDataSource2 source))
				return;
			double x = e.GetPosition(this).X;
			if (x < 0)
				return;
			source.HandleDoubleClick(new HandleDoubleClickArgs { Timestamp = VisibleSpan.Span.Start + (ulong)(x / _VirtualToScreenRatio) });
		}
	}
}
