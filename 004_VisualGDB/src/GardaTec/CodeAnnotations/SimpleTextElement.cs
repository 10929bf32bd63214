/*
 * Two small observable annotation elements, one holding text and one holding an arbitrary glyph
 * object; each constructor goes through the setter, which stores the value and raises a
 * property-change notification.
 */
using ZalmeZa.Editor.Interfaces;

namespace GardaTec.CodeAnnotations
{
    public class SimpleTextElement : ObservableBase, ITextBasedCodeAnnotationElement, IUniversalCodeAnnotationElement
    {
        private string _Text;

        public SimpleTextElement(string text)
        {
            Text = text;
        }

        public string Text
        {
            get { return _Text; }
            set
            {
                // There is no equality check, so assigning the same value still raises the
                // notification.
                _Text = value;
                OnPropertyChanged(nameof(Text));
            }
        }
    }

    public class SimpleGlyphElement : ObservableBase, IGlyphAnnotationElement, IUniversalCodeAnnotationElement
    {
        private object _Glyph;

        public SimpleGlyphElement(object glyph)
        {
            Glyph = glyph;
        }

        public object Glyph
        {
            get { return _Glyph; }
            set
            {
                _Glyph = value;
                OnPropertyChanged(nameof(Glyph));
            }
        }
    }
}
