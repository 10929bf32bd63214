/*
 * Exception type that carries only a message string.
 */
using System;

using ZalmeZa.Parsing.SemanticOutline.Patcher;

public class PatchException : Exception
{
	public PatchException(string message) : base(message) { }
}
