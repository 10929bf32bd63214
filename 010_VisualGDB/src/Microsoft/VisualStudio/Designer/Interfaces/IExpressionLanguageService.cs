/*
 * Adds to the language service one Try method that takes a string and an int and, on success,
 * hands back two ints through out parameters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface IExpressionLanguageService : ILanguageService, IDisposable, ILanguageHost
{
	bool TryGetFullExpression(string a, int d, out int c, out int b);
}
