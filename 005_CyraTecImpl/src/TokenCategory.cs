using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;

/// <summary>
/// The values are bit patterns. SyntaxMask, 240, equals Operator|Literal|Comment|Preprocessor
/// (16+32+64+128) and excludes Keyword and Identifier.
/// </summary>
public enum TokenCategory
{
	Identifier = 2,
	Keyword = 1,
	SyntaxMask = 240,
	None = 0,
	Preprocessor = 128,
	Comment = 64,
	Literal = 32,
	Operator = 16
}
