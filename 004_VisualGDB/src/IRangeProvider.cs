/*
 * Adds an optional limit, minimum and maximum to ILimitBase; any of them can be null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public interface IRangeProvider : ILimitBase
{
	int? Limit { get; }
	int? GetMinimum();
	int? GetMaximum();
}
