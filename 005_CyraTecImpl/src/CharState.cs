using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;
using CompilerFlagChunkForCodeSense = CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense;
using CompilerFlagsForCodeSense = CppProjectEngine.Interfaces.CompilerFlagsForCodeSense;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Classifies one char for line-breaking. Only tab, CR and LF count as whitespace here.
/// </summary>
public struct CharState
{
	public bool breaksLine;

	public bool isNewline;

	public bool isWhitespace;

	public static bool IsWhitespaceOrNewline(char ch)
	{
		switch (ch)
		{
		case '\t':
		case '\n':
		case '\r':
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// When ignoreNewlines is true, CR and LF are not marked as newlines. They still break the line
	/// through the whitespace rule, because they count as whitespace.
	/// </summary>
	public static CharState Create(char ch, bool ignoreNewlines)
	{
		CharState result = new CharState
		{
			isWhitespace = IsWhitespaceOrNewline(ch)
		};
		if (!ignoreNewlines && (ch == '\r' || ch == '\n'))
		{
			result.isNewline = true;
			result.breaksLine = true;
		}
		else
		{
			result.breaksLine = result.isWhitespace;
		}
		return result;
	}
}
