/*
 * Builds left-side bars that show one right-aligned text per line; LineNumberBar shows line
 * numbers. The width is measured as the glyph factory's EM size times a maximum character count,
 * plus padding on both sides. The measured width is stored, so each new text presenter can align
 * against it. LineNumberBar takes the count from the document's Version when the document is an
 * IDeviceStream and uses 5 otherwise, and it shows each line's DisplayNumber.
 */
using System;
using System.Windows;
using Dravidor.GUI.Portable.Theming;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
    public abstract class LineTextBar : PerLineElementBar
    {
        protected double _DesiredWidth;

        protected LineTextBar(AdvancedEditorPresenter editor) : base(editor)
        {
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Example: EM size 8, 5 characters and padding 4 give 8*5 + 4*2 = 48. The result is
            // stored in _DesiredWidth before it is returned.
            return new Size(_DesiredWidth = _Editor.GlyphFactory.EMSize * MaxTextWidthInCharacters + _Editor.PortableTheme.LineNumberBarPadding * 2, availableSize.Height);
        }

        protected abstract string GetLineText(ILineLayoutBuildingContext ctx);
        protected abstract int MaxTextWidthInCharacters { get; }

        protected override ILineElementPresenter CreateElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter)
        {
            // Lines laid out in the ThreadPriority.High view mode, and lines with no text, get no
            // element.
            if (ctx.ViewMode == ThreadPriority.High)
                return null;
            string lineText = GetLineText(ctx);
            if (lineText == null)
                return null;
            // When the line's text is unchanged, the existing presenter is reused and no new glyph
            // run is built.
            if (existingPresenter is AlignedTextBlockPresenter atb && atb.Text == lineText)
                return atb;
            var gr = _Editor.GlyphFactory.CreateGlyphRun(lineText, out var widths);
            return new AlignedTextBlockPresenter(this, gr, widths, _Editor.PortableTheme.LineNumberText, _Editor.GlyphFactory.LineHeight, ElementDestination, lineText, _DesiredWidth)
            {
                LayoutKind = LineElementLayoutKind.SideBar
            };
        }
    }

    public class LineNumberBar : LineTextBar
    {
        public LineNumberBar(AdvancedEditorPresenter editor) : base(editor)
        {
        }

        protected override int MaxTextWidthInCharacters
        {
            get
            {
                if (_Editor.Document is IDeviceStream numbers)
                    return numbers.Version;
                return 5;
            }
        }

        protected override string GetLineText(ILineLayoutBuildingContext ctx) => ctx.Line?.DisplayNumber;
    }
}
