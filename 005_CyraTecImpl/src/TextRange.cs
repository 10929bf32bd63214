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

public class TextRange
{
	public int startColumn;

	public int endColumn;

	public int startLine;

	public int endLine;

	public TextRange()
	{
	}

	public TextRange(int line, int column)
	{
		startLine = (endLine = line);
		startColumn = (endColumn = column);
	}

	/// <summary>
	/// Collapses the range onto its start line. For example, a start column of 4 and a length of 3
	/// give an end column of 7.
	/// </summary>
	public void SetLength(int length)
	{
		endLine = startLine;
		endColumn = startColumn + length;
	}

	public override int GetHashCode()
	{
		// An XOR of all four fields. Equal ranges always hash alike, but ranges whose fields are
		// swapped also collide.
		return startColumn ^ endColumn ^ startLine ^ endLine;
	}

	public override bool Equals(object obj)
	{
		TextRange other = obj as TextRange;
		if (other == null)
		{
			return false;
		}
		return other.startLine == startLine && other.startColumn == startColumn && other.endLine == endLine && other.endColumn == endColumn;
	}
}
