/*
 * Two presenters draw extra content inside an editor line. UnderlinePresenter draws a wavy
 * underline under each colored range of x positions, built from Bezier curves and clipped to the
 * range. InjectedGlyphPresenter draws a vector glyph from the GUI service's glyph library, with
 * space on both sides of it. Both report their size through Measure, which is based on values
 * fixed in their constructors, and draw themselves in Render.
 */
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public class UnderlinePresenter : SimpleElementPresenter, ILineElementPresenter
    {
        readonly int _LineHeight;
        readonly int _StepWidth;
        readonly int _StepHeight;
        readonly int _ExtraYOffset;
        /// <summary>
        /// The segments are copied into an array, so later changes to the caller's sequence do not
        /// affect the underline.
        /// </summary>
        readonly Segment[] _Segments;

        public struct Segment
        {
            public Segment(int start, int end, Brush brush)
            {
                Start = start;
                End = end;
                Brush = brush;
            }

            public readonly int Start;
            public readonly int End;
            public readonly Brush Brush;
        }

        public UnderlinePresenter(ILineRelatedElementDestination destination, int lineHeight, IEnumerable<Segment> segments, int stepWidth, int stepHeight, int extraYOffset) : base(destination)
        {
            _LineHeight = lineHeight;
            _StepWidth = stepWidth;
            _StepHeight = stepHeight;
            _ExtraYOffset = extraYOffset;
            _Segments = segments.ToArray();
            LayoutKind = LineElementLayoutKind.OverEntireText;
        }

        public override Size Measure(Size availableSize)
        {
            // The width reaches the End of the last segment, so segments are expected in ascending
            // order. With no segments, LastOrDefault yields a default Segment and the width is 0.
            return new Size(_Segments.LastOrDefault().End, _LineHeight + _ExtraYOffset);
        }

        public override void Render(DrawingContext context)
        {
            foreach (var s in _Segments)
            {
                // A segment with no brush or no positive length draws nothing.
                if (s.Brush != null && s.End > s.Start)
                {
                    var p = new Pen(s.Brush, 1);
                    try
                    {
                        // The clip is as wide as the segment, so the last curve, which may run
                        // past End, is cut off at End.
                        var rc = new Rect(s.Start, 0, s.End - s.Start, _LineHeight + _ExtraYOffset);
                        context.PushClip(new RectangleGeometry(rc));
                        var segments = new List<System.Windows.Media.PathSegment>();
                        // The wave alternates between neutralY, the bottom of the line plus the
                        // extra offset, and elevatedY, which is StepHeight above it.
                        var neutralY = _LineHeight + _ExtraYOffset;
                        var elevatedY = _LineHeight - _StepHeight + _ExtraYOffset;
                        bool currentFlag = false;
                        // Integer division, so an odd step width such as 5 gives a half step of 2.
                        var hStep = _StepWidth / 2;
                        // Each pass adds one curve ending at x, and the break comes after the
                        // curve is added, so at least one curve is always drawn. Example: Start
                        // 10, End 25, step width 4, step height 2, line height 16, no extra
                        // offset: curves end at 14, 18, 22 and 26. They alternate between y 14 and
                        // 16, and the part past 25 is clipped.
                        for (int x = s.Start + _StepWidth; ; x += _StepWidth)
                        {
                            var phase2Y = currentFlag ? neutralY : elevatedY;
                            segments.Add(new BezierSegment
                            {
                                Point1 = new Point(x - _StepWidth + hStep, currentFlag ? elevatedY : neutralY),
                                Point2 = new Point(x - hStep, phase2Y),
                                Point3 = new Point(x, phase2Y),
                                IsStroked = true
                            });
                            if (x > s.End)
                                break;
                            currentFlag = !currentFlag;
                        }

                        var geom = new PathGeometry();
                        geom.Figures.Add(new PathFigure
                        {
                            StartPoint = new Point(s.Start, neutralY),
                            Segments = new PathSegmentCollection(segments),
                            IsClosed = false
                        });
                        context.DrawGeometry(null, p, geom);
                    }
                    finally
                    {
                        // Pops the clip pushed above, even if drawing throws.
                        context.Pop();
                    }
                }
            }
        }

        public override void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
        {
            base.ArrangeOnLayer(ctx, bounds);
        }

        /// <summary>
        /// Compares element by element with the struct's default field equality, so Start, End and
        /// Brush must all match, and in the same order.
        /// </summary>
        public bool MatchesSegments(List<Segment> segments)
        {
            return _Segments.SequenceEqual(segments);
        }
    }

    public class InjectedGlyphPresenter : SimpleElementPresenter, IMeasureablePresenter
    {
        readonly int _Height;
        readonly Brush _Brush;
        readonly int _LeftMargin;
        readonly LoadedVectorGlyph _Glyph;

        public InjectedGlyphPresenter(ILineRelatedElementDestination destination, int height, Brush brush, PortableGUIService guiService, object glyph, int leftMargin, int rightMargin) : base(destination)
        {
            _Height = height;
            _Brush = brush;
            _LeftMargin = leftMargin;
            // The glyph is resolved once, at the requested height, and reused by every Render
            // call.
            _Glyph = guiService.GlyphLibrary.ResolveEnum(glyph, new VectorGlyphRequest { Height = height });
            // The width is the glyph's width plus both margins. The right margin only widens the
            // element; nothing is drawn there.
            Size = new Size(_Glyph.EffectiveSize.Width + leftMargin + rightMargin, _Height);
        }

        public Size Size { get; }

        public override Size Measure(Size availableSize)
        {
            return Size;
        }

        public override void Render(DrawingContext context)
        {
            // When the glyph has no geometry, nothing is drawn, but the element still takes up its
            // full Size.
            if (_Glyph.Geometry != null)
            {
                // Shifts the glyph right by the left margin. The transform is popped in the
                // finally block.
                context.PushTransform(new TranslateTransform(_LeftMargin, 0));
                try
                {
                    context.DrawGeometry(null, new Pen(_Brush, 1) { LineJoin = _Glyph.LineJoin }, _Glyph.Geometry);
                }
                finally
                {
                    context.Pop();
                }
            }
        }

        Vector IMeasureablePresenter.Offset => Offset;
    }
}
