using Dravidor.GUI.WPF.SmartTextEditors;

/// <summary>
/// A debug session under the IDE's debugger model that suggests completions for expressions.
/// </summary>
public interface IInnerDebugSessionModelWithExpressionCompletion : InnerDebugSessionModel
{
	/// <summary>
	/// Null when the session has nothing to suggest.
	/// </summary>
	IBasicCompletionSession TryStartExpressionCompletionSession(ExpressionCompletionSessionRequest request);
}
