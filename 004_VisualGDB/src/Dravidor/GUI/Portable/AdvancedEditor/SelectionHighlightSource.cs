/*
 * Paints the current text selection during the AfterInlineElements layout pass. BeginLayoutPass
 * creates a HighlightRenderer, and the layout then asks it for one element per line. A SubRenderer
 * keeps per-range state that moves from NotStarted to Started to Ended as lines arrive, so lines
 * must be visited in document order within one pass; a new renderer per pass resets that state.
 * Each line produces a RectanglePresenter when the span stays on one subline, or a
 * MultiRectanglePresenter when it crosses wrapped sublines. An existing presenter is returned
 * unchanged when its geometry already matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public class SelectionHighlightSource : IAdvancedEditorElementSource
    {
        /// <summary>
        /// An empty selection schedules no element source for this pass.
        /// </summary>
        public IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx)
        {
            return ctx.SelectionRange.IsNonEmpty
                ? new HighlightRenderer(ctx.SelectionRange, ctx.Theme, ctx.AutoScrollDelta, ctx.View, ctx.ThemeOverrides)
                : null;
        }

        private class HighlightRenderer : IScheduledEditorElementSource
        {
            enum State
            {
                NotStarted,
                Started,
                Ended
            }
            private CopyRange _Range, _AuxRange;
            private readonly TextEditorBase _View;
            readonly AdvancedEditorThemeOverrides _ThemeOverrides;
            private readonly AdvancedEditorTheme _Theme;
            private readonly int _AutoScrollDelta;

            public AdvancedEditorLayoutPass Pass => AdvancedEditorLayoutPass.AfterInlineElements;

            private readonly SubRenderer _MainSubRenderer;
            private SubRenderer _AuxiliarySubRenderer;

            public HighlightRenderer(CopyRange range, AdvancedEditorTheme theme, int autoScrollDelta, TextEditorBase view, AdvancedEditorThemeOverrides themeOverrides)
            {
                // The range is first clamped to the view. The editor style may then split it into
                // a main and an auxiliary range; with no style, or when the style declines, both
                // hold the same range.
                range = range.Clamped(view);
                if (!(view.Style?.TryAdjustSelectionRange(range, out _Range, out _AuxRange)??false))
                    _Range = _AuxRange = range;
                _View = view;
                _ThemeOverrides = themeOverrides;
                _Theme = theme;
                _AutoScrollDelta = autoScrollDelta;
                _MainSubRenderer = new SubRenderer(this, _Range);
            }

            public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx,
                ILineElementPresenter existingPresenter)
            {
                // Lines whose ViewMode is ThreadPriority.High use the auxiliary range. Its
                // SubRenderer is created on first use, so it keeps its own independent state.
                if (ctx.ViewMode == ThreadPriority.High)
                    return (_AuxiliarySubRenderer ?? (_AuxiliarySubRenderer = new SubRenderer(this, _AuxRange))).CreateLineRelatedElement(ctx, existingPresenter);

                return _MainSubRenderer.CreateLineRelatedElement(ctx, existingPresenter);
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Tracks one range across the lines of a pass; once Ended it returns null for every
            /// later line.
            /// </summary>
            private class SubRenderer
            {
                private readonly TextEditorBase _View;
                private readonly CopyRange _Range;
                private readonly int _AutoScrollDelta;
                private readonly AdvancedEditorTheme _Theme;
                private readonly AdvancedEditorThemeOverrides _ThemeOverrides;
                private State _State;
                private bool _IsFirstLine = true;

                public SubRenderer(HighlightRenderer renderer, CopyRange range)
                {
                    _View = renderer._View;
                    _Range = range;
                    _AutoScrollDelta = renderer._AutoScrollDelta;
                    _Theme = renderer._Theme;
                    _ThemeOverrides = renderer._ThemeOverrides;
                }

                public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx,
                    ILineElementPresenter existingPresenter)
                {
                    if (_State == State.Ended)
                        return null;

                    // Only the first line visited can start in the Started state. That happens
                    // when TryCompare ranks the range start before this line and the range end at
                    // or after it, meaning the selection began above the visible area. A negative
                    // auto-scroll delta also forces Started, so a reversed selection is handled in
                    // this same pass.
                    if (_IsFirstLine)
                    {
                        if (NullableCompareExtensions.TryCompare(_View, _Range.Start.Line, ctx.Line) < 0 && NullableCompareExtensions.TryCompare(_View, _Range.End.Line, ctx.Line) >= 0)
                            _State = State.Started;

                        _IsFirstLine = false;
                        //Handle reverse selection without adding another pass
                        if (_AutoScrollDelta < 0)
                            _State = State.Started;
                    }

                    InLinePosition start;
                    // On the start line the highlight begins at the selection's element and
                    // offset; on later lines it begins at offset 0.
                    if (_State == State.NotStarted && ctx.Line == _Range.Start.Line)
                    {
                        _State = State.Started;
                        start = ctx.StructuredPositionToPixels(_Range.Start.Element, _Range.Start.Offset);
                    }
                    else if (_State == State.Started)
                    {
                        start = ctx.StructuredPositionToPixels(null, 0);
                    }
                    else
                        return null;

                    InLinePosition end;
                    // On the end line, with a non-positive auto-scroll delta, the highlight stops
                    // at the selection end and the state becomes Ended. Otherwise it runs to the
                    // end of the line (offset int.MaxValue) plus EndOfLineSelectionWidth, which
                    // shows that the selection continues past the line break.
                    if (ctx.Line == _Range.End.Line && _AutoScrollDelta <= 0)
                    {
                        end = ctx.StructuredPositionToPixels(_Range.End.Element, _Range.End.Offset);
                        _State = State.Ended;
                    }
                    else
                        end = ctx.StructuredPositionToPixels(null, int.MaxValue).WithXOffset(_Theme.EndOfLineSelectionWidth);

                    // For example, start X 20, end X 80 on subline 1 with base height 16 and
                    // clip.Top 0 give Rect(20,16,60,16). A matching existing RectanglePresenter is
                    // reused so no new visual is made.
                    if (start.SubLine == end.SubLine && end.X > start.X)
                    {
                        var clip = ctx.InlineAreaRelativeToLine;
                        var rect = new Rect(start.X, clip.Top + start.Y, end.X - start.X, start.BaseHeight);
                        if (existingPresenter is RectanglePresenter rp && rp.Rect == rect)
                            return existingPresenter;

                        return new RectanglePresenter(ctx.SelectionHighlightLayer, _ThemeOverrides.TextHighlight ?? _Theme.TextHighlight,
                            rect) { LayoutKind = LineElementLayoutKind.OverEntireText };
                    }
                    else if (end.SubLine > start.SubLine)
                    {
                        // Builds one SubRect per subline. The first starts at start.X and the
                        // others at the line-start X. The last ends at end.X and the others end at
                        // that subline's end from SubLines. For example, start on subline 0 at X
                        // 50 and end on subline 2 at X 30 gives rows 50..end(0), lineStart..end(1)
                        // and lineStart..30.
                        var sublines = ctx.SubLines;
                        var rects = new List<SubRect>();

                        var entireLine = ctx.InlineAreaRelativeToLine;

                        for (int i = start.SubLine; i <= end.SubLine; i++)
                        {
                            var left = i == start.SubLine ? start.X : ctx.StructuredPositionToPixels(null, 0).X;
                            var right = i == end.SubLine ? end.X : sublines.GetSubLineEnd(i);
                            rects.Add(new SubRect(i, left, right));
                        }

                        // SequenceEqual compares SubRect values field by field through the default
                        // struct equality, so identical geometry reuses the old presenter.
                        if (existingPresenter is MultiRectanglePresenter mp && mp.SubRects.SequenceEqual(rects))
                            return existingPresenter;

                        return new MultiRectanglePresenter(ctx.SelectionHighlightLayer, _ThemeOverrides.TextHighlight ?? _Theme.TextHighlight, entireLine, rects.ToArray(), start.BaseHeight);

                    }

                    // Reached when the end lies at or before the start on the same subline, or on
                    // an earlier subline; no highlight is drawn, although the state may already
                    // have moved on.
                    return null;
                }
            }

            /// <summary>
            /// A value type, so two SubRects with equal fields compare equal.
            /// </summary>
            struct SubRect
            {
                public int SubLine;
                public double Start, End;

                public SubRect(int subLine, double start, double end)
                {
                    SubLine = subLine;
                    Start = start;
                    End = end;
                }
            }

            /// <summary>
            /// Measures to the full line rectangle's far corner. Render draws each row at y =
            /// SubLine * base height from the visual's origin, with a width of End minus Start.
            /// </summary>
            private class MultiRectanglePresenter : SimpleElementPresenter, ILineElementPresenter
            {
                private readonly Brush _Brush;
                public readonly Rect EntireLineRect;
                public SubRect[] SubRects { get; }
                private readonly int _BaseHeight;

                public MultiRectanglePresenter(ILineRelatedElementDestination destination, Brush brush, Rect entireLineRect, SubRect[] subRects, int baseHeight) : base(destination)
                {
                    _Brush = brush;
                    EntireLineRect = entireLineRect;
                    SubRects = subRects;
                    _BaseHeight = baseHeight;
                    LayoutKind = LineElementLayoutKind.OverEntireText;
                }

                public override Size Measure(Size availableSize)
                {
                    return new Size(EntireLineRect.Right, EntireLineRect.Bottom);
                }

                public override void Render(DrawingContext context)
                {
                    foreach (var rc in SubRects)
                        context.DrawRectangle(_Brush, null, new Rect(rc.Start, rc.SubLine * _BaseHeight, rc.End - rc.Start, _BaseHeight));
                }

                public override void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
                {
                    base.ArrangeOnLayer(ctx, bounds);
                }
            }
        }
    }
}
