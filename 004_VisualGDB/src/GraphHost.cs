using ZalmeZa.Debugging;

/// <summary>
/// The settings that the graphs of one window share: how values are formatted and which
/// overlays (range functions) the graphs show.
/// </summary>
public class GraphHost
{
	public readonly IValueSource<DebuggerExpressionSettings> ExpressionSettings;
	public readonly IWritableValueSource<DebuggerExpressionPreferences> ExpressionPreferences;
	public readonly IWritableValueSource<DebuggerGraphPreferences> GraphPreferences;

	public GraphHost(IValueSource<DebuggerExpressionSettings> expressionSettings, IWritableValueSource<DebuggerExpressionPreferences> expressionPreferences, IWritableValueSource<DebuggerGraphPreferences> graphPreferences)
	{
		ExpressionSettings = expressionSettings;
		ExpressionPreferences = expressionPreferences;
		GraphPreferences = graphPreferences;
	}
}
