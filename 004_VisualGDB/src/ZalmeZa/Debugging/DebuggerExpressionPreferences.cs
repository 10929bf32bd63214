namespace ZalmeZa.Debugging
{
	/// <summary>
	/// How the expression popups look.
	/// </summary>
	[ClassLabel("Debugger/Expression Popups")]
	public class DebuggerExpressionPreferences
	{
		/// <summary>
		/// The popups use smaller fonts and detail viewers.
		/// </summary>
		public bool CompactTheme;
	}
}
