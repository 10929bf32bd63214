using System;
using System.Text;

namespace VisualGDBExpressions
{
    /// <summary>
    /// The value of an evaluated expression, as the expression views and data breakpoints hold it.
    /// </summary>
    public abstract class ExpressionValue
    {
        /// <summary>
        /// The IDE's own property object (an IDebugProperty3) of a value that the IDE evaluated; the
        /// expression views pass their custom viewer and object ID calls to it. Null for a value
        /// that the debugger produced.
        /// </summary>
        public object VSPropertyObject { get; set; }

        /// <summary>
        /// The value as the user sees it with the given options.
        /// </summary>
        public virtual string ToString(ValueFormattingOptions options)
        {
            return ToString();
        }

        /// <summary>
        /// A number, pointer, character or enum value. <see cref="Suffix"/> holds what the debugger
        /// printed after the number: a symbol ("&lt;main+4&gt;"), a string ("\"abc\"") or a
        /// character ("'A'").
        /// </summary>
        public class Integral : ExpressionValue
        {
            public readonly ulong Value;
            /// <summary>
            /// Size in bytes; 0 when unknown.
            /// </summary>
            public readonly int Size;
            public readonly bool IsSigned;
            public readonly string Suffix;

            public Integral(ulong value, int size, bool isSigned, string suffix = null)
            {
                // The value keeps only the bits of its size, so -1 as a 4-byte int is 0xFFFFFFFF.
                if (size > 0 && size < 8)
                    value &= (1UL << (size * 8)) - 1;
                Value = value;
                Size = size;
                IsSigned = isSigned;
                Suffix = suffix;
            }

            /// <summary>
            /// The value read as a signed number of its size.
            /// </summary>
            public long SignedValue
            {
                get
                {
                    if (Size <= 0 || Size >= 8)
                        return (long)Value;
                    int shift = 64 - Size * 8;
                    return ((long)(Value << shift)) >> shift;
                }
            }

            public override string ToString()
            {
                return ToString(new ValueFormattingOptions(10, false));
            }

            /// <summary>
            /// Radix 10 prints signed types with their sign; 16, 8 and 2 print the bits with the
            /// prefix 0x, 0 or 0b. With ShowHexAndDecValues a decimal value is followed by its hex
            /// form. The suffix follows the number.
            /// </summary>
            public override string ToString(ValueFormattingOptions options)
            {
                string text = FormatNumber(options.Radix, options.GroupSeparator);
                if (options.ShowHexAndDecValues && options.Radix == 10)
                    text += " (" + FormatNumber(16, null) + ")";
                return text + (options.Unescape8BitChars ? KeyValueSplitter.Unescape8BitChars(Suffix) : Suffix);
            }

            string FormatNumber(int radix, string separator)
            {
                switch (radix)
                {
                    case 16:
                        return "0x" + Group(Convert.ToString((long)Value, 16), 4, separator);
                    case 8:
                        return Value == 0 ? "0" : "0" + Convert.ToString((long)Value, 8);
                    case 2:
                        return "0b" + Group(Convert.ToString((long)Value, 2), 8, separator);
                    default:
                        if (IsSigned)
                        {
                            long signed = SignedValue;
                            return signed < 0 ? "-" + Group(((ulong)(-signed)).ToString(), 3, separator) : Group(Value.ToString(), 3, separator);
                        }
                        return Group(Value.ToString(), 3, separator);
                }
            }

            static string Group(string digits, int groupSize, string separator)
            {
                if (string.IsNullOrEmpty(separator) || digits.Length <= groupSize)
                    return digits;
                StringBuilder sb = new StringBuilder();
                int head = digits.Length % groupSize;
                if (head > 0)
                    sb.Append(digits, 0, head);
                for (int i = head; i < digits.Length; i += groupSize)
                {
                    if (sb.Length > 0)
                        sb.Append(separator);
                    sb.Append(digits, i, groupSize);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// A structure, union or array, shown by its summary text ("{...}", "{a = 1, b = 2}").
        /// </summary>
        public class Composite : ExpressionValue
        {
            readonly string _Text;

            public Composite(string text)
            {
                _Text = text;
            }

            public override string ToString()
            {
                return _Text;
            }

            public override string ToString(ValueFormattingOptions options)
            {
                return options.Unescape8BitChars ? KeyValueSplitter.Unescape8BitChars(_Text) : _Text;
            }
        }

        /// <summary>
        /// Text shown as it is: a floating-point number, a value the debugger printed in a form
        /// of its own, or one that a visualizer made up.
        /// </summary>
        public class Custom : ExpressionValue
        {
            readonly string _Text;

            public Custom(string text)
            {
                _Text = text;
            }

            public override string ToString()
            {
                return _Text;
            }

            public override string ToString(ValueFormattingOptions options)
            {
                return options.Unescape8BitChars ? KeyValueSplitter.Unescape8BitChars(_Text) : _Text;
            }
        }
    }
}
