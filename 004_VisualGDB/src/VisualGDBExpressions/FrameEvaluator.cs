using System;

namespace VisualGDBExpressions
{
	/// <summary>
	/// The expression evaluator of one stack frame as a non-GDB session makes it
	/// (ILifecycle.CreateFrameEvaluator); it is also the frame's IExpressionEvaluator.
	/// </summary>
	public interface FrameEvaluator
	{
		/// <summary>
		/// An expression shown under nameToDisplay, with the radix and format specifier of the
		/// view and fileID2path turning the debugger's file IDs into paths.
		/// </summary>
		IExpression CreateExpressionWithContext(string nameToDisplay, int radix, string formatSpecifier, Func<string, string> fileID2path);
		ExpressionEvaluation JumpTo(int argStackFrameIndex);
		void InvokeCommand(string command, string subCommand);
	}
}
