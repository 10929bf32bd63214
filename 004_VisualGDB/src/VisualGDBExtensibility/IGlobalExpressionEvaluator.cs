namespace VisualGDBExtensibility
{
	/// <summary>
	/// What a thread plug-in may ask of the stopped target: expressions evaluated in the global
	/// scope, memory and disassembly.
	/// </summary>
	public interface IGlobalExpressionEvaluator
	{
		/// <summary>
		/// The value as GDB prints it; null when it cannot be evaluated.
		/// </summary>
		string EvaluateRawExpression(string expression);
		ulong? EvaluateIntegralExpression(string expression);
		string EvaluateStringExpression(string expression);
		SimpleInstruction[] DisassembleMemory(string expression, int wordCount);
		byte[] ReadMemoryBlock(string expression, int wordSizeInBytes);
		GDBSymbolWithOffset TryGetMeaningulSymbolName(ulong address);
		IGDBSession GDBSession { get; }
	}
}
