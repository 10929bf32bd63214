/*
 * Serves as the base for left-edge bars that place one element beside each editor line. The bar is
 * its own element source. Each layout pass creates a LayoutPass that, during the InlineElements
 * pass, sends every line to the subclass's CreateElement. The presenters it returns are placed on
 * the StaticContentLayer child, which is the bar's element destination. The bar fills itself with
 * the editor background and clips its children to its bounds.
 */
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.Theming;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
    public abstract class PerLineElementBar : PortableSimpleControlWithChildren, ILineLevelAdvancedEditorBar, IAdvancedEditorElementSource
    {
        protected readonly AdvancedEditorPresenter _Editor;

        /// <summary>
        /// This layer is the only child added by the constructor, and it receives every presenter
        /// the bar creates.
        /// </summary>
        protected StaticContentLayer _ContentLayer = new StaticContentLayer();

        protected PerLineElementBar(AdvancedEditorPresenter editor)
        {
            _Editor = editor;
            Children.Add(_ContentLayer);
            ClipToBounds = true;
        }

        public FrameworkElement Control => this;
        public PortableDirection Edge => PortableDirection.Left;
        public virtual int Order => 0;
        public IAdvancedEditorElementSource ElementSource => this;
        public ILineRelatedElementDestination ElementDestination => _ContentLayer;

        public IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx)
        {
            return new LayoutPass(this);
        }

        protected abstract ILineElementPresenter CreateElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter);

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect rc = new Rect(0, 0, Bounds.Width, Bounds.Height);
            drawingContext.DrawRectangle(_Editor.Background, null, rc);
        }

        protected class AlignedTextBlockPresenter : TextFragmentPresenter
        {
            readonly PerLineElementBar _Bar;
            readonly double _DesiredWidth;

            public AlignedTextBlockPresenter(PerLineElementBar bar, GlyphRun glyphRun, double[] widths, Brush brush, int baseHeight, ILineRelatedElementDestination destination, string text, double desiredWidth) : base(glyphRun, widths, brush, baseHeight, destination, text)
            {
                _Bar = bar;
                _DesiredWidth = desiredWidth;
            }

            public override void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
            {
                // Right-aligns the text inside the measured bar width. Example: left 0, width 48,
                // text width 16 and padding 4 give x = 0 + 48 - 16 - 4 = 28. The base arrangement
                // is not called.
                Visual.Offset = new Vector(bounds.Bounds.Left + _DesiredWidth - Size.Width - _Bar._Editor.PortableTheme.LineNumberBarPadding, bounds.Bounds.Top);
            }
        }

        protected class LayoutPass : IScheduledEditorElementSource
        {
            PerLineElementBar _Bar;

            public LayoutPass(PerLineElementBar bar)
            {
                _Bar = bar;
            }

            public AdvancedEditorLayoutPass Pass => AdvancedEditorLayoutPass.InlineElements;
            public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter)
            {
                return _Bar.CreateElement(ctx, existingPresenter);
            }

            /// <summary>
            /// The pass holds no resources to release.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
