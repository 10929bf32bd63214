/*
 * Draws extra highlighted spans, taken from a SpanHighlightingController, over a time-scaled area.
 * The controller comes through the HighlightedSpans dependency property. Its change handler moves
 * the CollectionChanged subscription from the old controller's Spans to the new one. Any change to
 * the property or to the collection only invalidates the visual. OnRender then maps each span to
 * pixels against the visible span and draws its boundary lines and fill.
 */
using System;
using System.Windows;
using System.Windows.Media;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    /// <summary>
    /// Highlights user-specified ranges in colors
    /// </summary>
    public class ExtraRangeHighlightOverlay : RealTimeScaledElementBase
    {
        #region Properties

        public static readonly DependencyProperty HighlightedSpansProperty = DependencyProperty.Register("HighlightedSpans", typeof(SpanHighlightingController), typeof(ExtraRangeHighlightOverlay), new PropertyMetadata(null));
        public SpanHighlightingController HighlightedSpans { get { return (SpanHighlightingController)GetValue(HighlightedSpansProperty); } set { SetValue(HighlightedSpansProperty, value); } }

        #endregion

        public ExtraRangeHighlightOverlay()
        {
            // The overlay only paints, so hit testing is turned off and mouse input reaches the
            // elements underneath.
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Copy of the property value, kept so the handler can be detached from the previous
        /// controller's collection when the property changes.
        /// </summary>
        SpanHighlightingController _HighlightedSpans;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if(e.Property == HighlightedSpansProperty)
            {
                if (_HighlightedSpans != null)
                    _HighlightedSpans.Spans.CollectionChanged -= Spans_CollectionChanged;

                _HighlightedSpans = e.NewValue as SpanHighlightingController;

                if (_HighlightedSpans != null)
                    _HighlightedSpans.Spans.CollectionChanged += Spans_CollectionChanged;

                InvalidateVisual();
            }
        }

        private void Spans_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var span = VisibleSpan?.Span ?? new RealTimeSpan();

            if (_HighlightedSpans == null)
                return;

            foreach(var hls in _HighlightedSpans.Spans)
            {
                var range = hls;

                // When a span begins before the visible start, the unsigned difference wraps and
                // the cast to long turns it back into a negative offset. For example, start 900
                // with visible start 1000 gives -100 before scaling. The result is then clamped to
                // the left edge, and no start line is drawn.
                double x1 = (long)(range.Span.Start - span.Start) * _VirtualToScreenRatio;
                bool beforeStart = false;

                if (x1 < 0)
                {
                    beforeStart = true;
                    x1 = 0;
                }

                if (!beforeStart && range.Pen != null)
                    drawingContext.DrawLine(range.Pen, new Point(x1, 0), new Point(x1, ActualHeight));

                double x2 = (long)(range.Span.Start + range.Span.Size - span.Start) * _VirtualToScreenRatio;

                // Spans that lie wholly left or right of the control, or that clamp to zero width,
                // get no fill or end line.
                if (x2 <= x1 || x1 > ActualWidth || x2 < 0)
                    continue;

                bool afterEnd = false;

                if (x2 > ActualWidth)
                {
                    x2 = ActualWidth;
                    afterEnd = true;
                }

                if (!afterEnd && range.Pen != null)
                    drawingContext.DrawLine(range.Pen, new Point(x2, 0), new Point(x2, ActualHeight));

                // The fill uses a null pen, so only the brush paints the band between the boundary
                // lines.
                if (range.Brush != null)
                    drawingContext.DrawRectangle(range.Brush, null, new Rect(x1, 0, x2 - x1, ActualHeight));

            }
        }
    }
}
