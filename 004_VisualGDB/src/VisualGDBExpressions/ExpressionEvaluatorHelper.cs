using System;
using System.Globalization;

namespace VisualGDBExpressions
{
    /// <summary>
    /// Turns the text that GDB prints for a value into an <see cref="ExpressionValue"/>.
    /// </summary>
    public static class ExpressionEvaluatorHelper
    {
        /// <summary>
        /// Reads GDB's text of a value as the given type. Integers, characters, enums and pointers
        /// give an Integral ("65 'A'", "-1", "0x601040 &lt;buf&gt;", "(int *) 0x601040"), or null
        /// when the text does not start with a number; structures and arrays give a Composite,
        /// anything else a Custom. Without a type the text decides: a number gives an Integral
        /// of the pointer's size (or 8 bytes if it does not fit), "{...}" a Composite.
        /// </summary>
        public static ExpressionValue ChangeType(string text, CTypeParser.TypeDescriptor type, int pointerSize)
        {
            if (text == null)
                return null;

            if (type is CTypeParser.TypeDescriptor.ScalarType scalar)
                return ParseIntegral(text, scalar.Size, scalar.IsSigned);
            if (type is CTypeParser.TypeDescriptor.PointerType pointer)
                return ParseIntegral(text, pointer.Qualifiers > 0 ? pointer.Qualifiers : pointerSize, false);
            if (type is CTypeParser.TypeDescriptor.ReferenceType reference)
            {
                // A reference prints as "@0x7ffc...: value"; its address is the value kept.
                string trimmed = text.TrimStart();
                if (trimmed.StartsWith("@"))
                    return ParseIntegral(trimmed.Substring(1), reference.Qualifiers > 0 ? reference.Qualifiers : pointerSize, false);
                return new ExpressionValue.Custom(text);
            }
            if (type is CTypeParser.TypeDescriptor.ArrayType || type is CTypeParser.TypeDescriptor.UdtType)
                return new ExpressionValue.Composite(text);
            if (type is CTypeParser.TypeDescriptor.FloatType)
                return new ExpressionValue.Custom(text);

            // "{a = 1, b = 2}" is a structure; "{int (int)} 0x401136 <add>" is a function pointer
            // whose type comes first.
            string trimmedText = text.Trim();
            if (trimmedText.StartsWith("{") && FindClosingBracket(trimmedText, 0) == trimmedText.Length - 1)
                return new ExpressionValue.Composite(text);
            var guessed = ParseIntegral(text, pointerSize, false);
            if (guessed != null)
            {
                if (pointerSize > 0 && pointerSize < 8 && guessed.Value != ParseIntegral(text, 8, false).Value)
                    guessed = ParseIntegral(text, 8, false);
                return guessed;
            }
            return new ExpressionValue.Custom(text);
        }

        /// <summary>
        /// Null when the text has no integer at its start (after a "(type) " or "{type} " prefix),
        /// or when the number goes on as a floating-point one.
        /// </summary>
        static ExpressionValue.Integral ParseIntegral(string text, int size, bool isSigned)
        {
            int pos = SkipTypePrefix(text);
            bool negative = false;
            if (pos < text.Length && text[pos] == '-')
            {
                negative = true;
                pos++;
            }

            int start = pos;
            ulong value;
            if (pos + 1 < text.Length && text[pos] == '0' && (text[pos + 1] == 'x' || text[pos + 1] == 'X'))
            {
                start = pos += 2;
                while (pos < text.Length && Uri.IsHexDigit(text[pos]))
                    pos++;
                if (pos == start || !ulong.TryParse(text.Substring(start, pos - start), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                    return null;
            }
            else
            {
                while (pos < text.Length && char.IsDigit(text[pos]))
                    pos++;
                if (pos == start || !ulong.TryParse(text.Substring(start, pos - start), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                    return null;
                if (pos < text.Length && (text[pos] == '.' || text[pos] == 'e' || text[pos] == 'E'))
                    return null;
            }

            if (pos < text.Length && char.IsLetterOrDigit(text[pos]))
                return null;

            if (negative)
                value = unchecked(0 - value);
            string suffix = pos < text.Length ? text.Substring(pos) : null;
            return new ExpressionValue.Integral(value, size, isSigned || negative, suffix);
        }

        static int SkipTypePrefix(string text)
        {
            int pos = 0;
            while (pos < text.Length && text[pos] == ' ')
                pos++;
            if (pos < text.Length && (text[pos] == '(' || text[pos] == '{'))
            {
                int end = FindClosingBracket(text, pos);
                if (end != -1 && end + 1 < text.Length && text[end + 1] == ' ')
                    return end + 2;
            }
            return pos;
        }

        /// <summary>
        /// The index of the bracket that closes the one at <paramref name="open"/>, skipping
        /// nested brackets and quoted text; -1 when it is not closed.
        /// </summary>
        static int FindClosingBracket(string text, int open)
        {
            int depth = 0;
            char quote = '\0';
            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == '\\')
                        i++;
                    else if (c == quote)
                        quote = '\0';
                }
                else if (c == '"' || c == '\'')
                    quote = c;
                else if (c == '(' || c == '{' || c == '[' || c == '<')
                    depth++;
                else if (c == ')' || c == '}' || c == ']' || c == '>')
                {
                    if (--depth == 0)
                        return i;
                }
            }
            return -1;
        }
    }
}
