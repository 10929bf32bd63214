/*
 * Reserves inline horizontal space equal to a fixed count of em widths and draws nothing, because
 * Visual is null. ArrangeOnLayer stores the assigned bounds, and Offset and Size are read from
 * them. Caret mapping treats the whole span as one unit.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// Used to create fake text areas that cannot be selected
    /// </summary>
    internal class EmptySpacePresenter : IStaticLineElementPresenter, IMultiCharacterItemPresenter
    {
        public PortableDrawingVisual Visual => null;
        public LineElementLayoutKind LayoutKind => LineElementLayoutKind.Inline;
        public ILineRelatedElementDestination Destination { get; }

        public int LengthInCharacters { get; }
        private double _EmSize;

        public EmptySpacePresenter(ILineRelatedElementDestination destination, int lengthInCharacters, double emSize)
        {
            Destination = destination;
            _EmSize = emSize;
            LengthInCharacters = lengthInCharacters;
        }

        public void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
        {
            _FinalRect = bounds.Bounds;
        }

        /// <summary>
        /// Takes the full available height. With emSize 8 and a length of 3 characters, the width
        /// is 24.
        /// </summary>
        public Size Measure(Size availableSize) => new Size(_EmSize * LengthInCharacters, availableSize.Height);

        private Rect _FinalRect;

        public Vector Offset => new Vector(_FinalRect.Left, _FinalRect.Top);
        public Size Size => _FinalRect.Size;

        /// <summary>
        /// Any positive column maps to the far edge, so a caret can only sit before or after the
        /// span. In the example above, column 1 and column 3 both give 24.
        /// </summary>
        public double CharOffsetToPixels(int columnOffset) => columnOffset > 0 ? _EmSize * LengthInCharacters : 0;
        /// <summary>
        /// Clicks past the midpoint (12 in the example) give a delta of 1, not LengthInCharacters;
        /// clicks at or before it give 0.
        /// </summary>
        public int ComputeColumnDelta(double x) => x > _EmSize * LengthInCharacters / 2 ? 1 : 0;
    }
}
