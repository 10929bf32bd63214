/*
 * Defines three value variants nested in ValueBase; each constructor stores a title and category
 * in the shared m_Title and m_Category fields, and each class reports its own TokenKind through an
 * overridden property.
 */
using BSPEngine;

public abstract partial class Token
{
    public partial class ValueToken : Token
    {
        public abstract partial class ValueBase
        {
            public class TextLiteral : ValueBase
            {
                public override TokenKind Category { get { return TokenKind.TextLiteral; } }

                public TextLiteral(string title, string category)
                {
                    m_Title = title;
                    m_Category = category;
                }
            }

            public class SwappedText : ValueBase
            {
                public override TokenKind Kind { get { return TokenKind.SwappedText; } }

                /// <summary>
                /// Takes category first, unlike TextLiteral and SwappedTextDefault, so callers must
                /// pass arguments in this order.
                /// </summary>
                public SwappedText(string category, string title)
                {
                    m_Category = category;
                    m_Title = title;
                }
            }

            public class SwappedTextDefault : SwappedText
            {
                public override TokenKind Kind { get { return TokenKind.SwappedTextDefault; } }

                /// <summary>
                /// The base constructor stores null in both fields; the assignments below then
                /// overwrite them with the given title and category.
                /// </summary>
                public SwappedTextDefault(string title, string category)
                    : base(null, null)
                {
                    m_Title = title;
                    m_Category = category;
                }
            }
        }
    }
}
