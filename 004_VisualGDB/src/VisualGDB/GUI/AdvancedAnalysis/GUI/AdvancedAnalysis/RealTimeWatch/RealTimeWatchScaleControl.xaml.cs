/*
 * Draws a time ruler for the visible span and registers itself with the scale controller as its
 * scale presenter. Each render picks a major tick step about a tenth of the visible size, plus the
 * finest minor step that stays over 4 px apart. Ticks are aligned to multiples of the major step,
 * and majors are labelled through the span's time unit, skipping labels that would overlap. When a
 * highlighted span exists, the ruler is dimmed and the range's start and end values appear in
 * boxed labels with lines to the range boundaries. TopAligned decides which edge carries the
 * labels and which carries the minor ticks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    /// <summary>
    /// Interaction logic for RealTimeWatchScaleControl.xaml
    /// </summary>
    public partial class RealTimeWatchScaleControl : RealTimeScaledElementBase, ITimedWatchScalePresenter
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(RealTimeWatchScaleControl), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealTimeWatchScaleControl), new PropertyMetadata(Brushes.Black));
        public static readonly DependencyProperty TypefaceProperty = DependencyProperty.Register("Typeface", typeof(Typeface), typeof(RealTimeWatchScaleControl), new PropertyMetadata(null, ((s, e) => ((RealTimeWatchScaleControl)s).RebuildLayout())));
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(RealTimeWatchScaleControl), new PropertyMetadata(12d, ((s, e) => ((RealTimeWatchScaleControl)s).RebuildLayout())));
     
        /// <summary>
        /// When true, labels sit at the top and minor ticks at the bottom edge; otherwise the
        /// reverse.
        /// </summary>
        public bool TopAligned { get; set; }

        public RealTimeWatchScaleControl()
        {
            InitializeComponent();
            Cursor = Cursors.Hand;
        }

        protected override bool ForceMoveOnDrag { get { return true; } }

        public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public Typeface Typeface { get { return (Typeface)GetValue(TypefaceProperty); } set { SetValue(TypefaceProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }

        protected override void OnScaleControllerChanged(TimedWatchScaleController oldController, TimedWatchScaleController newController)
        {
            base.OnScaleControllerChanged(oldController, newController);

            // The old controller is given a null presenter and the new one gets this control, so
            // the old controller no longer refers to it.
            oldController?.AttachScalePresenter(null);
            newController?.AttachScalePresenter(this);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            try
            {
                // The clip keeps labels and lines inside the control. The matching Pop is in the
                // finally block, so it also runs on the early return for an empty span.
                drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));

                var bg = Background;
                var fg = Foreground;
                var fgPen = new Pen(fg, 1);
                var span = VisibleSpan?.Span ?? new RealTimeSpan();

                if (span.Size == 0)
                    return;

                drawingContext.DrawRectangle(bg, null, new Rect(0, 0, ActualWidth, ActualHeight));

                Brush ruleFg = fg;
                Pen rulePen = fgPen;
                Typeface ruleTf = Typeface;
                double ruleSize = FontSize;

                var range = VisibleSpan?.HighlightedSpan;

                // With a highlighted range, the regular ruler is drawn at half opacity, while the
                // range labels use the full foreground.
                if(range != null)
                {
                    ruleFg = fg.Clone();
                    ruleFg.Opacity *= 0.5;

                    rulePen = new Pen(ruleFg, 1);
                }

                var intf = VisibleSpan?.TimeUnit ?? StandardTimeUnit.Microseconds;

                // The major step is a power of ten one decade below the rounded size. Size 2000
                // gives log10 ≈ 3.3, rounded to 3, so 10^2 = 100. For sizes 1 to 3, the power is
                // 0.1, which truncates to 0 and is raised to 1.
                long rangePush = Math.Max((long)Math.Pow(10, Math.Round(Math.Log10(span.Size)) - 1), 1);

                long minorPush = rangePush;

                // Tries a tenth, a fifth, a half and the whole major step, keeping the first whose
                // pixel width exceeds 4. At 0.4 px per unit with step 100, 10 gives 4 px and is
                // rejected, while 20 gives 8 px. If none fits, the minor step stays equal to the
                // major step and no minor ticks fall between majors.
                foreach (var split in new[] { 10, 5, 2, 1 })
                {
                    long newValue = rangePush / split;

                    if (newValue * _VirtualToScreenRatio > 4)
                    {
                        minorPush = newValue;
                        break;
                    }
                }

                // Rounds the visible start down to a multiple of the major step, e.g. 1234 becomes
                // 1200.
                long tickBase = (long)span.Start / rangePush * rangePush;

                var tickBasedInterface = intf as IRealTimeTimeUnit2;
                tickBasedInterface?.FilterTickValues(ref tickBase, ref rangePush, ref minorPush);   // Adjusts intervals so that the tick values are consistent

                double nextValidDraw = double.MinValue;

                // Starts one step before tickBase (but not below 0) and ends one step past the
                // visible end, so a tick just left of the edge can still show its label. With
                // tickBase 1200, step 100 and size 2000, i runs from 1100 to 3200.
                for (long i = Math.Max(0L, tickBase - rangePush); i < tickBase + (long)span.Size + rangePush; i += rangePush)
                {
                    var draw = true;

                    // Draw the major tick with its label if there is room
                    double x = (i - (long)span.Start) * _VirtualToScreenRatio;

                    // nextValidDraw is the right end of the last drawn label plus 2 px. A major
                    // tick falling before it gets neither line nor label. Without a Typeface, it
                    // stays at MinValue and every major tick is drawn.
                    if (x >= nextValidDraw)
                    {
                        if (x >= 0)
                            drawingContext.DrawLine(rulePen, new Point(x, 0), new Point(x, ActualHeight));

                        if (Typeface != null)
                        {
                            var label = new FormattedText(intf.FormatValue(i), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ruleTf, ruleSize, ruleFg);
                            var labelPos = new Point(x + 2, GetTextY(label));

                            if (labelPos.X < ActualWidth && labelPos.X + label.Width >= 0)
                                drawingContext.DrawText(label, labelPos);

                            nextValidDraw = labelPos.X + label.Width + 2;
                        }
                    }
                    else
                        draw = false;

                    // When a major tick was skipped, the minor loop starts at offset 0, so a short
                    // tick still marks its position.
                    var start = draw ? minorPush : 0;

                    // Draw minor ticks
                    for (var j = start; j < rangePush; j += minorPush)
                    {
                        x = (i + j - (long)span.Start) * _VirtualToScreenRatio;

                        // Minor ticks left of the control are skipped; those past the right edge
                        // are cut off by the clip.
                        if (x < 0)
                            continue;

                        if (TopAligned)
                            drawingContext.DrawLine(rulePen, new Point(x, ActualHeight - 5), new Point(x, ActualHeight));
                        else
                            drawingContext.DrawLine(rulePen, new Point(x, 0), new Point(x, 5));
                    }
                }    
                
                if(range != null)
                {
                    // Pixel position of the range start, clamped into the control so its line and
                    // label stay visible.
                    double x1 = (long)(range.Value.Start - span.Start) * _VirtualToScreenRatio;

                    FitX(ref x1);

                    var text = new FormattedText((VisibleSpan?.TimeUnit ?? StandardTimeUnit.Microseconds).FormatValue((long)range.Value.Start),
                        System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ruleTf, ruleSize, fg);

                    var padText = text.Width + 10;

                    if (!range.Value.IsEmpty)
                    {
                        // For a non-empty range, the start label sits left of the start line and
                        // the end label right of the end line, so the two boxes face away from the
                        // range. An empty range gets one label centred on its line.
                        DrawRangeLabel(drawingContext, fgPen, x1, text, padText, x1 - padText);

                        x1 = (long)(range.Value.Start + range.Value.Size - span.Start) * _VirtualToScreenRatio;
                        text = new FormattedText((VisibleSpan?.TimeUnit ?? StandardTimeUnit.Microseconds).FormatValue((long)(range.Value.Start + range.Value.Size)),
                            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ruleTf, ruleSize, fg);

                        padText = text.Width + 10;

                        DrawRangeLabel(drawingContext, fgPen, x1, text, padText, x1 + 0);
                    }
                    else
                    { 
                        var textX = x1 - padText / 2;

                        DrawRangeLabel(drawingContext, fgPen, x1, text, padText, textX);
                    }
                }
            }
            finally
            {
                drawingContext.Pop();
            }
        }

        /// <summary>
        /// Labels sit 1 px below the top when TopAligned, otherwise 1 px above the bottom.
        /// </summary>
        private double GetTextY(FormattedText text)
        {
            if (TopAligned)
                return 1;

            return ActualHeight - text.Height - 1;
        }

        /// <summary>
        /// Draws a line from the top down to the label, then the value in a box filled with
        /// Background and outlined with the pen, with the text centred in the padded width. Both
        /// positions are clamped into the control first.
        /// </summary>
        private void DrawRangeLabel(DrawingContext drawingContext, Pen fgPen, double lineX, FormattedText text, double paddedTextWidth, double textX)
        {
            FitX(ref textX, paddedTextWidth);
            FitX(ref lineX);

            var textY = GetTextY(text);

            drawingContext.DrawLine(fgPen, new Point(lineX, 0), new Point(lineX, textY));

            var rect = new Rect(textX, textY, paddedTextWidth, text.Height);
            drawingContext.DrawRectangle(Background, fgPen, rect);
            drawingContext.DrawText(text, new Point(textX + (paddedTextWidth - text.Width) / 2, textY));
        }

        protected override bool DisplaysHighlightedSpan { get { return true; } }

        /// <summary>
        /// Shifts x left so that x + width fits within ActualWidth, then clamps it at 0. The left
        /// clamp wins, so a box wider than the control starts at 0. For width 50 in a 300 px
        /// control, x = 280 becomes 250.
        /// </summary>
        private void FitX(ref double x, double width = 0)
        {
            if (x + width > ActualWidth)
                x = ActualWidth - width;
            if (x < 0)
                x = 0;
        }

        /// <summary>
        /// Determines which logical coordinate is located under cursor
        /// </summary>
        public long? GetCoordinateFromMouseEvent(MouseEventArgs e)
        {
            // Returns null for a zero ratio, where the division below would give no finite
            // coordinate.
            if (_VirtualToScreenRatio == 0)
                return null;

            var pos = e.GetPosition(this);
            var mouseX = pos.X;

            if (mouseX < 0 || mouseX > ActualWidth)
                return null;

            // The result is the offset from the left edge in logical units, without the visible
            // span's start added; 150 px at 0.5 px per unit gives 300.
            return (long)(mouseX / _VirtualToScreenRatio);
        }
    }
}
