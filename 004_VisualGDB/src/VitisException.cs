using System;

/// <summary>
/// A Vitis tool command (an XSCT command) that failed; Output holds what the tool printed for it.
/// </summary>
public class VitisException : Exception
{
	public readonly string[] Output;

	public VitisException(string message, string[] output)
		: base(message)
	{
		Output = output;
	}
}
