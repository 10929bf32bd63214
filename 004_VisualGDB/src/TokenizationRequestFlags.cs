using System;

/// <summary>
/// How a tokenizer reads a line (TokenizationRequest.Flags): WatchWindowMode for an expression
/// typed in a watch window, a line of its own that continues no comment or literal of a line
/// before it.
/// </summary>
[Flags]
public enum TokenizationRequestFlags
{
	None = 0,
	WatchWindowMode = 1,
}
