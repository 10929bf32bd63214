/*
 * Offers a completion request to each inner debug session that supports expression completion, in
 * order, and returns the first session started, updating the caller's caret if requested.
 */
namespace GardaTec.Debugging.ToolWindows
{
	using Dravidor.GUI.Portable.SmartTextEditors;
	using System.Linq;
	using Dravidor.GUI.WPF.SmartTextEditors;

	public static class ExpressionCompletionHelper
	{
		public static IBasicCompletionSession StartCompletionSession(bool autoCompleteEnabled, DebugSessionModel debugger, bool useLiveMode, ICompletionProviderContext context, string text, ref int cursorPosition, char typedChar)
		{
			// A typed character is ignored while auto-complete is off, but a zero character always
			// proceeds.
			if (typedChar != 0 && !autoCompleteEnabled)
				return null;
			var models = debugger.InnerSessions?.OfType<IInnerDebugSessionModelWithExpressionCompletion>();
			if (models == null)
				return null;

			var request = new ExpressionCompletionSessionRequest(context, text, cursorPosition, typedChar, useLiveMode);
			foreach (var model in models)
			{
				var result = model.TryStartExpressionCompletionSession(request);
				if (result != null)
				{
					// An offset of -1 leaves the caller's caret as passed in.
					if (request.UpdatedCaretOffset != -1)
						cursorPosition = request.UpdatedCaretOffset;
					return result;
				}
			}

			return null;
		}
	}
}
