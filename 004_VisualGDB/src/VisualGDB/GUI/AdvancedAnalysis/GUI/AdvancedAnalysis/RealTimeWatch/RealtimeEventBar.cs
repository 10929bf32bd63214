/*
 * Draws the events of an IRealtimeEventSource, taken from the DataContext, as icons along the
 * visible span. Events that would sit closer than MinimumObjectWidth are merged into one
 * multi-event icon. Each render rebuilds _Points, which the mouse handlers then read. Hover hints
 * show the message or the event count of the entry under the cursor, and mouse-move coordinates
 * snap to an entry within SnapRadius. Positions seen by the mouse therefore reflect the last
 * render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    /// <summary>
    /// Draws the real-time event bar
    /// </summary>
    public class RealtimeEventBar : RealtimeWatchBarBase
    {
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealtimeEventBar), new PropertyMetadata(Brushes.White));
        
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public ImageSource EventImage { get; set; }
        public ImageSource MultiEventImage { get; set; }

        /// <summary>
        /// Temporarily holds the placed events
        /// </summary>
        List<PlacedEvent> _Points = new List<PlacedEvent>();

        const double MinimumObjectWidth = 24;       //Any entities closer to each other will be merged into a single multi-event entity

        /// <summary>
        /// Handles the mouse move events to snap to a nearby entity
        /// </summary>
        protected override void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
        {
            var pos = e.GetPosition(this);
            var mapped = pos.X;

            var r = SnapRadius;

            // Uses the first entry within SnapRadius pixels in list order, not necessarily the
            // nearest. It replaces x with that entry's timestamp as an offset from spanStart,
            // before the base filter runs.
            foreach (var pt in _Points)
                if (Math.Abs(pt.MappedX - mapped) < r)
                {
                    x = (long)pt.LogicalX - spanStart;
                    break;
                }

            base.FilterMouseMoveCoordinate(e, spanStart, ref x);
        }

        /// <summary>
        /// One drawn icon: its pixel position and the timestamp of its first event. It holds either
        /// the single record or, once merged, the list of all records it covers, starting with the
        /// first.
        /// </summary>
        class PlacedEvent
        {
            public double MappedX;
            public ulong LogicalX;
            public RealtimeEventRecord OriginalRecord;
            public List<RealtimeEventRecord> OriginalRecords;

            public bool ContainsCoordinate(double x)
            {
                // A 10 px hit radius on either side of the icon position, used to find the entry
                // for hover hints.
                return Math.Abs(x - MappedX) <= 10;
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            if (_HighlightedPoint != null)
            {
                _HighlightedPoint = null;
                InvalidateVisual();
            }
        }

        PlacedEvent _HighlightedPoint;

        /// <summary>
        /// Gets the event hint
        /// </summary>
        public override object GetFloatingHint(MouseEventArgs e)
        {
            if(VisibleSpan != null)
            {
                var pos = e.GetPosition(this);
                var x = pos.X;

                var collision = _Points.FirstOrDefault(b => b.ContainsCoordinate(x));

                // A change of hovered entry requests a redraw, and OnMouseLeave clears it the same
                // way.
                if(collision != _HighlightedPoint)
                {
                    _HighlightedPoint = collision;
                    InvalidateVisual();
                }

                if(collision != null)
                {
                    // OriginalRecords is set only for merged entries, so its presence selects the
                    // count text over the single message.
                    if (collision.OriginalRecords != null)
                        return new BasicFloatingHint(string.Format("({0} events)", collision.OriginalRecords.Count));
                    else
                        return new BasicFloatingHint(collision.OriginalRecord.Message);
                }
            }

            return null;
        }
        
        protected override void OnRender(DrawingContext drawingContext)
        {
            IRealtimeEventSource es = DataContext as IRealtimeEventSource;

            var span = VisibleSpan?.Span ?? new RealTimeSpan();
            if (es == null || span.Size == 0)
                return;

            _Points.Clear();

            PlacedEvent lastPlaced = null;

            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

            foreach (var rec in es.GetRecords(span.Start, span.Size))
            {
                // Records outside the visible span are dropped. The loop stops at the first record
                // past the end, treating every later one as past it too.
                if (rec.Timestamp < span.Start)
                    continue;

                if (rec.Timestamp > span.Start + span.Size)
                    break;

                var placed = new PlacedEvent()
                {
                    OriginalRecord = rec,
                    LogicalX = rec.Timestamp,
                    MappedX = Math.Round((long)(rec.Timestamp - span.Start) * _VirtualToScreenRatio),
                };

                // Merging compares with the first event of the current group, not the most
                // recently merged one. At 100, 110 and 130 px, the second joins the first (10 px),
                // and the third starts a new icon (30 px ≥ 24).
                if (lastPlaced != null && placed.MappedX - lastPlaced.MappedX < MinimumObjectWidth)
                {
                    if (lastPlaced.OriginalRecords == null)
                        lastPlaced.OriginalRecords = new List<RealtimeEventRecord>() { lastPlaced.OriginalRecord };

                    lastPlaced.OriginalRecords.Add(rec);
                    continue;
                }

                _Points.Add(lastPlaced = placed);    
            }

            foreach (var pt in _Points)
            {
                if (pt.MappedX < 0)
                    continue;

                // Icons are 16×16 and vertically centred, with their left edge at the mapped
                // position.
                drawingContext.DrawImage(pt.OriginalRecords != null ? MultiEventImage : EventImage, new Rect(pt.MappedX, (ActualHeight - 16) / 2, 16, 16));
            }

            // Base rendering comes last, so anything it draws lies on top of the icons.
            base.OnRender(drawingContext);
        }
    }
}
