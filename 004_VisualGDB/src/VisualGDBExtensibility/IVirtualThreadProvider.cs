namespace VisualGDBExtensibility
{
	/// <summary>
	/// A thread plug-in: lists the RTOS threads of the stopped target, reading its memory through
	/// the evaluator.
	/// </summary>
	public interface IVirtualThreadProvider
	{
		IVirtualThread[] GetVirtualThreads(IGlobalExpressionEvaluator evaluator);
	}
}
