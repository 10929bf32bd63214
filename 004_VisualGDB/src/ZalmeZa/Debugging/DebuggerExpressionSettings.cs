namespace ZalmeZa.Debugging
{
	/// <summary>
	/// How the expression views (watch, tips, values attached to lines) print values.
	/// </summary>
	[ClassLabel("Debugger/Expressions")]
	public class DebuggerExpressionSettings
	{
		public bool HexadecimalValues;
		/// <summary>
		/// Characters above 127 are shown as they are instead of as escapes.
		/// </summary>
		public bool Unescape8BitChars;
		public bool ShowHexAndDecValues;

		/// <summary>
		/// The name of the other radix, which a view can switch to with its extended format.
		/// </summary>
		public string ExtendedValueFormatName => HexadecimalValues ? "Decimal values" : "Hexadecimal values";

		/// <summary>
		/// The options of these settings; the extended format shows numbers in the other radix.
		/// </summary>
		public VisualGDBExpressions.ValueFormattingOptions GetEffectiveFormattingOptions(bool useExtendedFormat)
		{
			return new VisualGDBExpressions.ValueFormattingOptions(HexadecimalValues != useExtendedFormat ? 16 : 10, Unescape8BitChars, ShowHexAndDecValues);
		}
	}
}
