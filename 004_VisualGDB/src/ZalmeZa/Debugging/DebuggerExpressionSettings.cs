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
	}
}
