using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// Fills horizontal blocks of one line behind its text. Each segment gives a horizontal range
    /// and a brush; the blocks take the height of the area the presenter was made for.
    /// </summary>
    public class BackgroundHighlightPresenter : SimpleElementPresenter, ILineElementPresenter
    {
        readonly Rect _Bounds;
        readonly bool _RoundCorners;
        readonly Pen _Outline;

        public readonly BackgroundSegment[] Blocks;

        public struct BackgroundSegment
        {
            public BackgroundSegment(int start, int end, Brush brush)
            {
                Start = start;
                End = end;
                Brush = brush;
            }

            public readonly int Start;
            public readonly int End;
            public readonly Brush Brush;
        }

        public BackgroundHighlightPresenter(ILineRelatedElementDestination destination, Rect bounds, IEnumerable<BackgroundSegment> blocks, bool roundCorners = false, Pen outline = null) : base(destination)
        {
            _Bounds = bounds;
            _RoundCorners = roundCorners;
            _Outline = outline;
            Blocks = blocks.ToArray();
            LayoutKind = LineElementLayoutKind.OverEntireText;
        }

        /// <summary>
        /// An existing presenter can stay for a new layout only over the same area.
        /// </summary>
        public bool TryReuseExistingElement(Rect bounds)
        {
            return bounds == _Bounds;
        }

        public override Size Measure(Size availableSize)
        {
            return new Size(Blocks.Length == 0 ? 0 : Blocks.Max(b => b.End), _Bounds.Bottom);
        }

        public override void Render(DrawingContext context)
        {
            foreach (var b in Blocks)
            {
                // Blocks with no brush or no width are skipped.
                if (b.Brush == null || b.End <= b.Start)
                    continue;
                var rc = new Rect(b.Start, _Bounds.Top, b.End - b.Start, _Bounds.Height);
                if (_RoundCorners)
                {
                    double radius = rc.Height / 4;
                    context.DrawRoundedRectangle(b.Brush, _Outline, rc, radius, radius);
                }
                else
                    context.DrawRectangle(b.Brush, _Outline, rc);
            }
        }
    }
}
