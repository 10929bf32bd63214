/*
 * Carries one analysis job as public fields: the text buffer, a range from startLine to endLine
 * with a start column, and the edit session that analyzes it.
 */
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

public class AnalysisRequest
{
	public ITextBuffer buffer;

	public int startLine;

	public int endLine;

	/// <summary>
	/// No end column is kept, so the range ends on a line rather than at a column.
	/// </summary>
	public int startColumn;

	public IEditSession analyzer;
}
