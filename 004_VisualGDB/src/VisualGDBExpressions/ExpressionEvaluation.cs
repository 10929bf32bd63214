namespace VisualGDBExpressions
{
	/// <summary>
	/// What FrameEvaluator.JumpTo gives for a stack frame; a script debugger's frames give the
	/// default.
	/// </summary>
	public struct ExpressionEvaluation
	{
	}
}
