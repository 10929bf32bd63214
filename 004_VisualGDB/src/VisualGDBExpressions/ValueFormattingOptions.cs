namespace VisualGDBExpressions
{
    /// <summary>
    /// How the expression views print values: the radix of numbers, whether characters above 127
    /// are shown as they are instead of as escapes, whether decimal numbers also show their hex
    /// form, and the separator between digit groups (none when null).
    /// </summary>
    public struct ValueFormattingOptions
    {
        public readonly int Radix;
        public readonly bool Unescape8BitChars;
        public readonly bool ShowHexAndDecValues;
        public readonly string GroupSeparator;

        /// <summary>
        /// Values written as plain data for a reader that is no person: decimal, characters as escapes.
        /// </summary>
        public static readonly ValueFormattingOptions RawData = new ValueFormattingOptions(10, false);

        public ValueFormattingOptions(int radix, bool unescape8BitChars, bool showHexAndDecValues = false, string groupSeparator = null)
        {
            Radix = radix;
            Unescape8BitChars = unescape8BitChars;
            ShowHexAndDecValues = showHexAndDecValues;
            GroupSeparator = groupSeparator;
        }
    }
}
