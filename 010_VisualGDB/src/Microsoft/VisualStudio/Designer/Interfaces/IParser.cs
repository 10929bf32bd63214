/*
 * A parser turns an IParseContext and a bool flag into a ParseResult in one call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public interface IParser
{
	ParseResult Parse(IParseContext a, bool b);
}
