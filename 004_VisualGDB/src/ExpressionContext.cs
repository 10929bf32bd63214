using VisualGDBExpressions;
using ZalmeZa.Debugging;

/// <summary>
/// What the expression views (watch values attached to lines, debugger tip popups) evaluate in:
/// the debugger, how values are printed and how the popups look. Expressions are evaluated in the
/// frame that GDB has selected in the thread of the last stop.
/// </summary>
public class ExpressionContext
{
	public readonly DebugSessionModel Debugger;
	public readonly IValueSource<DebuggerExpressionSettings> Settings;
	public readonly IWritableValueSource<DebuggerExpressionPreferences> Preferences;

	public ExpressionContext(DebugSessionModel debugger, IValueSource<DebuggerExpressionSettings> settings, IWritableValueSource<DebuggerExpressionPreferences> preferences)
	{
		Debugger = debugger;
		Settings = settings;
		Preferences = preferences;
	}

	public bool CompactTheme => Preferences?.Current?.CompactTheme ?? false;

	public ValueFormattingOptions FormattingOptions
	{
		get
		{
			var settings = Settings?.Current ?? new DebuggerExpressionSettings();
			return new ValueFormattingOptions(settings.HexadecimalValues ? 16 : 10, settings.Unescape8BitChars, settings.ShowHexAndDecValues);
		}
	}

	/// <summary>
	/// Null while the program runs or no session is stopped.
	/// </summary>
	public IExpressionEvaluator CreateEvaluator()
	{
		var thread = Debugger?.LastStopModel?.CurrentThread;
		if (thread == null)
			return null;
		return new ProgramExpressionEvaluator(thread.Session, -1, -1);
	}
}
