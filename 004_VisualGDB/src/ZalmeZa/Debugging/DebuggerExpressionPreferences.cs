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

		/// <summary>
		/// The views that show values in several formats use their extended format
		/// (DebuggerExpressionSettings.GetEffectiveFormattingOptions).
		/// </summary>
		public bool UseExtendedFormat;

		/// <summary>
		/// Typing a watch expression opens the completion list.
		/// </summary>
		public bool AutoCompleteWatchExpressions = true;
	}
}
