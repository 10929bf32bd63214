/*
 * Paints the highlighted part of the visible span as a shaded band with boundary lines. When the
 * band is wide enough, it also draws a double-headed arrow carrying the range's duration. It then
 * marks overflow records from the scale controller's overflow data source as dashed vertical
 * lines. The overflow source is tracked through the controller's OverflowDataSourceChanged event,
 * and each DataUpdated from the current source queues a redraw on the dispatcher. Lines, arrows
 * and text use Foreground at half opacity, and the band uses RangeFillBrush at half opacity.
 */
using System;
using System.Windows;
using System.Windows.Media;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    /// <summary>
    /// Draws the range between the two highlighted markers
    /// </summary>
    public class HighlightRangeOverlay : RealTimeScaledElementBase
    {
        #region Properties

        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealTimeScaledElementBase), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty RangeFillBrushProperty = DependencyProperty.Register("RangeFillBrush", typeof(Brush), typeof(RealTimeScaledElementBase), new PropertyMetadata(Brushes.Yellow));
        public static readonly DependencyProperty TypefaceProperty = DependencyProperty.Register("Typeface", typeof(Typeface), typeof(HighlightRangeOverlay), new PropertyMetadata(null, ((s, e) => ((HighlightRangeOverlay)s).InvalidateVisual())));
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(HighlightRangeOverlay), new PropertyMetadata(12d, ((s, e) => ((HighlightRangeOverlay)s).InvalidateVisual())));

        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public Brush RangeFillBrush { get { return (Brush)GetValue(RangeFillBrushProperty); } set { SetValue(RangeFillBrushProperty, value); } }
        public Typeface Typeface { get { return (Typeface)GetValue(TypefaceProperty); } set { SetValue(TypefaceProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }
        /// <summary>
        /// Falls back to microseconds when there is no visible span or it has no time unit, so the
        /// duration label can still be formatted.
        /// </summary>
        public IRealTimeTimeUnit SafeTimeUnit { get { return VisibleSpan?.TimeUnit ?? StandardTimeUnit.Microseconds; } }

        #endregion

        const int ArrowSize = 5;

        public HighlightRangeOverlay()
        {
            IsHitTestVisible = false;
        }

        protected override bool DisplaysHighlightedSpan { get { return true; } }

        /// <summary>
        /// Builds a filled arrowhead with its tip at (x, y) and its base ArrowSize pixels away. The
        /// base is to the right when left is true, so the arrow points left; otherwise it is to the
        /// left. For x = 100, y = 20 and left true, the corners are (100,20), (105,15) and
        /// (105,25).
        /// </summary>
        static PathGeometry CreateTriangle(double x, double y, bool left)
        {
            var f = new Point(x, y);
            var f1 = left ? 1 : -1;

            var segments = new[]
            {
                new LineSegment(new Point(x + ArrowSize * f1, y - ArrowSize), true),
                new LineSegment(new Point(x + ArrowSize * f1, y + ArrowSize), true),
            };

            var figure = new PathFigure(f, segments, true);
            return new PathGeometry(new[] { figure });
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var range = VisibleSpan?.HighlightedSpan;
            var span = VisibleSpan?.Span ?? new RealTimeSpan();

            // Cloning gives a modifiable copy, so halving its opacity leaves the Foreground value
            // untouched. The default from Brushes is frozen and could not be changed in place.
            var bg = Foreground.Clone();
            bg.Opacity *= 0.5;

            if (range.HasValue && span.Size != 0)
            {
                var p = new Pen(bg, 1);

                // A range starting left of the visible area wraps in ulong arithmetic and becomes
                // a negative long. It is then clamped to the left edge and suppresses the start
                // line.
                double x1 = (long)(range.Value.Start - span.Start) * _VirtualToScreenRatio;
                bool beforeStart = false;

                if (x1 < 0)
                {
                    beforeStart = true;
                    x1 = 0;
                }

                if (!beforeStart)
                    drawingContext.DrawLine(p, new Point(x1, 0), new Point(x1, ActualHeight));


                // An empty range is shown only as its start line; the band, arrows and label need
                // a nonzero size.
                if (!range.Value.IsEmpty)
                {
                    double x2 = (long)(range.Value.Start + range.Value.Size - span.Start) * _VirtualToScreenRatio;

                    // Nothing more of the range is drawn when it lies wholly off screen or has no
                    // width after clamping.
                    if (x2 <= x1 || x1 > ActualWidth || x2 < 0)
                        goto DrawOverflow;

                    bool afterEnd = false;

                    if (x2 > ActualWidth)
                    {
                        x2 = ActualWidth;
                        afterEnd = true;
                    }

                    var av = RangeFillBrush.Clone();
                    av.Opacity *= 0.5;

                    if (!afterEnd)
                        drawingContext.DrawLine(p, new Point(x2, 0), new Point(x2, ActualHeight));


                    drawingContext.DrawRectangle(av, null, new Rect(x1, 0, x2 - x1, ActualHeight));

                    // Vertical middle of the control, where the arrows, the duration label and the
                    // dimension lines are placed.
                    var aver = ActualHeight / 2;
                

                    if (Typeface != null)
                    {
                        var text = new FormattedText(SafeTimeUnit.FormatValue((long)range.Value.Size), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, FontSize, bg);
                        var padText = text.Width + 10;

                        // The label is drawn only if the band is at least the text width plus 20
                        // px. For 40 px of text, padText is 50, so x2 - x1 must be at least 60.
                        if (x2 - x1 - 10 >= padText)
                        {
                            // No arrowhead is drawn on a side clamped to the control edge, since
                            // the real boundary lies beyond it.
                            if (!beforeStart)
                                drawingContext.DrawGeometry(bg, null, CreateTriangle(x1, aver, true));
                            if (!afterEnd)
                                drawingContext.DrawGeometry(bg, null, CreateTriangle(x2, aver, false));

                            // padText leaves 5 px of space on each side of the text, and the two
                            // dimension lines run from each boundary up to those gaps.
                            var rtextx = (x1 + x2) / 2 - padText / 2;
                            var rtexty = aver - text.Height / 2;

                            drawingContext.DrawText(text, new Point(rtextx + (padText - text.Width) / 2, rtexty));

                            drawingContext.DrawLine(p, new Point(x1, aver), new Point(rtextx, aver));
                            drawingContext.DrawLine(p, new Point(rtextx + padText, aver), new Point(x2, aver));
                        }
                    }
                }
            }

            // The goto above also lands here. Overflow markers are therefore drawn whenever a
            // source is set, even when no range is highlighted or the range is off screen.
            DrawOverflow:
            if(_OverflowDataSource != null)
            {
                var p = new Pen(bg, 2);
                p.DashStyle = DashStyles.Dash;

                double prevX = double.NegativeInfinity;

                foreach(var rec in _OverflowDataSource.GetRecords(span.Start, span.Size))
                {
                    var x = (long)(rec.Start - span.Start) * _VirtualToScreenRatio;

                    // Overflow markers off screen, or within 10 px of the last drawn one, are
                    // skipped. The first visible marker is always drawn.
                    if (x < 0 || x >= ActualWidth || x - prevX < 10)
                        continue;

                    prevX = x;

                    drawingContext.DrawLine(p, new Point(x, 0), new Point(x, ActualHeight));
                }
            }
        }

        /// <summary>
        /// Moves the OverflowDataSourceChanged subscription to the new controller. It then calls
        /// the handler at once, so the current source is picked up without waiting for the event.
        /// </summary>
        protected override void OnScaleControllerChanged(TimedWatchScaleController oldController, TimedWatchScaleController newController)
        {
            base.OnScaleControllerChanged(oldController, newController);

            if (oldController != null)
                oldController.OverflowDataSourceChanged -= ScaleController_OverflowDataSourceChanged;
            if (newController != null)
            {
                newController.OverflowDataSourceChanged += ScaleController_OverflowDataSourceChanged;
                ScaleController_OverflowDataSourceChanged(newController, null);
            }
        }

        /// <summary>
        /// Source currently subscribed to, kept so its DataUpdated handler can be removed when the
        /// source changes.
        /// </summary>
        IResourceOccupancyDataSource _OverflowDataSource;

        private void ScaleController_OverflowDataSourceChanged(object sender, EventArgs e)
        {
            // The source is read from VisibleSpan, not from the event sender. If it is unchanged,
            // nothing is resubscribed or redrawn.
            var ds = VisibleSpan?.OverflowDataSource;
            if (_OverflowDataSource == ds)
                return;

            if (_OverflowDataSource != null)
                _OverflowDataSource.DataUpdated -= _OverflowDataSource_DataUpdated;

            _OverflowDataSource = ds;

            if (_OverflowDataSource != null)
                _OverflowDataSource.DataUpdated += _OverflowDataSource_DataUpdated;

            // Redraws once after a switch, so the old source's markers disappear and the new
            // source's markers appear.
            _OverflowDataSource_DataUpdated(null, null);
        }

        private void _OverflowDataSource_DataUpdated(object sender, EventArgs e)
        {
            // BeginInvoke queues the redraw on the control's dispatcher, so this handler itself
            // does not touch the visual directly. Any exception from InvalidateVisual is
            // swallowed.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    InvalidateVisual();
                }
                catch { }
            });
        }
    }
}
