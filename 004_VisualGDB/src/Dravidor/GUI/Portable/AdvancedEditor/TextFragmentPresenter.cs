/*
 * Draws one pre-shaped glyph run with a brush and uses the per-character widths for both its size
 * and caret mapping. Size is fixed at construction as the sum of the widths by the base height.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public class TextFragmentPresenter : SimpleElementPresenter, IMultiCharacterItemPresenter
    {
        private readonly Brush _Brush;
        private readonly GlyphRun _GlyphRun;
        private readonly double[] _Widths;
        public readonly string Text;

        public int LengthInCharacters => _Widths.Length;
        public Size Size { get; }
        public override string ToString() => Text;

        public TextFragmentPresenter(GlyphRun glyphRun,
            double[] widths,
            Brush brush,
            int baseHeight,
            ILineRelatedElementDestination destination, string text) : base(destination)
        {
            _Brush = brush;
            Text = text;
            _Widths = widths;
            _GlyphRun = glyphRun;
            Size = new Size(_Widths.Sum(), baseHeight);
        }

        public override void Render(DrawingContext context)
        {
            context.DrawGlyphRun(_Brush, _GlyphRun);
        }

        public override Size Measure(Size availableSize)
        {
            return Size;
        }

        /// <summary>
        /// Returns the index of the first character whose midpoint is at or beyond x, so a click
        /// snaps to the nearest character boundary. With widths [8,8,8] and x 10, character 0 has
        /// midpoint 4, which is below 10; character 1 has 8+4 = 12, which is at least 10, so the
        /// result is 1. Any x past every midpoint returns the length.
        /// </summary>
        public int ComputeColumnDelta(double x)
        {
            double accumulatedWidths = 0;
            for (int i = 0; i < _Widths.Length; i++)
            {
                if (accumulatedWidths + _Widths[i] / 2 >= x)
                    return i;
                accumulatedWidths += _Widths[i];
            }

            return _Widths.Length;
        }

        /// <summary>
        /// Sums the widths of the first columnOffset characters; Take stops at the end, so larger
        /// offsets give the full width.
        /// </summary>
        public double CharOffsetToPixels(int columnOffset) => _Widths.Take(columnOffset).Sum();
        Vector IMeasureablePresenter.Offset => Offset;
    }
}
