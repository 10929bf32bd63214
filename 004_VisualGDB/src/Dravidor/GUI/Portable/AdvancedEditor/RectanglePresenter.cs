/*
 * Fills a single Rect with a brush and no outline, on a visual that SimpleElementPresenter
 * arranges. Measure reports the Rect's right and bottom edges, so the desired size reaches from
 * the origin to its far corner; for example, (10,0,30,16) measures 40x16.
 */
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public class RectanglePresenter : SimpleElementPresenter, ILineElementPresenter
    {
        private readonly Brush _Brush;
        public readonly Rect Rect;

        public RectanglePresenter(ILineRelatedElementDestination destination, Brush brush, Rect rect) : base(destination)
        {
            _Brush = brush;
            Rect = rect;
        }

        public override Size Measure(Size availableSize)
        {
            return new Size(Rect.Right, Rect.Bottom);
        }

        public override void Render(DrawingContext context)
        {
            context.DrawRectangle(_Brush,null,  Rect);
        }

        public override void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
        {
            base.ArrangeOnLayer(ctx, bounds);
        }
    }
}
