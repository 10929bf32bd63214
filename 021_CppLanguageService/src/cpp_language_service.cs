/*
 * Declares two marker types, each exposing one shared instance and told apart by its GUID
 * attribute. Also declares SpanCursor, a mutable line and column range that converts to a
 * TextSpan2.
 */
using System;
using System.Collections.Generic;
using ZalmeZa;
using ZalmeZa.ER;
using GalleRio;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Internals;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ZalmeZa.Forms;
using ZalmeZa.UI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.BuildTasks;

[Guid("B2F072B0-ABC1-11D0-9D62-00C04FD9DFD9")]
public class EmptyServiceMarker : ILanguageServiceExtensions
{
	public static readonly EmptyServiceMarker Instance = new EmptyServiceMarker();
}

[Guid("F92A9961-F535-4F5C-A350-3C929D33C8F8")]
public class DefaultServiceMarker : ILanguageServiceExtensions
{
	public static readonly DefaultServiceMarker Instance = new DefaultServiceMarker();
}

public class SpanCursor
{
	public int StartColumn;
	public int EndColumn;
	public int StartLine;
	public int EndLine;

	public SpanCursor()
	{
	}

	public SpanCursor(int line, int column)
	{
		StartLine = EndLine = line;
		StartColumn = EndColumn = column;
	}

	/// <summary>
	/// Collapses the span onto its start line: start column 4 with count 3 ends at column 7.
	/// </summary>
	public void ExtendColumns(int count)
	{
		EndLine = StartLine;
		EndColumn = StartColumn + count;
	}

	public override int GetHashCode()
	{
		// Consistent with Equals, since spans with equal fields give equal XOR values.
		return StartColumn ^ EndColumn ^ StartLine ^ EndLine;
	}

	/// <summary>
	/// Only another SpanCursor with all four fields equal compares equal.
	/// </summary>
	public override bool Equals(object obj)
	{
		SpanCursor other = obj as SpanCursor;
		if (other == null)
			return false;

		return other.StartLine == StartLine && other.StartColumn == StartColumn && other.EndLine == EndLine && other.EndColumn == EndColumn;
	}

	public TextSpan2 ToSpan()
	{
		return new TextSpan2(new SourceCoordinates(StartLine, StartColumn), new SourceCoordinates(EndLine, EndColumn));
	}
}
