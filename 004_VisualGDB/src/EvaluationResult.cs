using System.Collections.Generic;

/// <summary>
/// The registers of a stack frame as GDB lists them for the IDE's Registers window
/// (ProgramExpressionEvaluator.GetLocals with a radix): each register's name and value, in GDB's
/// order. Expression is null when GDB could not list them.
/// </summary>
public class EvaluationResult
{
	public readonly List<KeyValuePair<string, string>> Expression;

	public EvaluationResult(List<KeyValuePair<string, string>> registers)
	{
		Expression = registers;
	}
}
