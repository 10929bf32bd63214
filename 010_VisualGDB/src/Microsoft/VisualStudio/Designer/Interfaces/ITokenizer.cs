/*
 * Tokenizes one line into a sequence of Token. The ref int lets the call hand a value back to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public interface ITokenizer
{
	IEnumerable<Token> TokenizeLine(ILineSource b, string d, ref int a, ISourceFileHandler c);
}
