/*
 * Extends ITokenizer with a line-tokenizing overload that also takes an int and a bool. The ref
 * int lets the call hand a value back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public interface IExtendedTokenizer : ITokenizer
{
	IEnumerable<Token> TokenizeLineEx(ILineSource a, int e, string d, ref int b, ISourceFileHandler f, bool c);
}
