/*
 * Base for presenters that are their own drawing visual: Visual returns this object, and
 * ArrangeOnLayer places it through LineElementBounds.Apply, which sets its offset and clip.
 * Subclasses supply Measure, and those shown also override Render to draw into the visual.
 * LayoutKind can be set, which lets subclasses mark themselves as drawn over the entire text.
 */
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public abstract class SimpleElementPresenter : PortableDrawingVisual, IStaticLineElementPresenter
    {
        public abstract Size Measure(Size availableSize);

        public bool IsMatched { get; set; }

        public PortableDrawingVisual Visual => this;

        public ILineRelatedElementDestination Destination { get; }
        public LineElementLayoutKind LayoutKind { get; set; }

        public SimpleElementPresenter(ILineRelatedElementDestination destination)
        {
            Destination = destination;
        }

        public virtual void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
        {
            bounds.Apply(Visual, Destination);
        }
    }
}
