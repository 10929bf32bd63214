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
/// Describes a span of source text. Equality compares path, text, kind, span, order and stamp, and
/// ignores tag.
/// </summary>
public struct SourceSpanInfo
{
	public string filePath;

	public Microsoft.VisualStudio.TextManager.Interop.TextSpan span;

	public uint stamp;

	public int order;

	public string text;

	public SpanKind kind;

	public object tag;

	/// <summary>
	/// Hashes only kind, filePath, text and span, all of which Equals also compares, so equal
	/// values always get equal hashes. Null strings are skipped rather than hashed.
	/// </summary>
	public override int GetHashCode()
	{
		int hash = kind.GetHashCode();
		if (filePath != null)
		{
			hash ^= filePath.GetHashCode();
		}
		if (text != null)
		{
			hash ^= text.GetHashCode();
		}
		hash ^= span.GetHashCode();
		return hash;
	}

	public override bool Equals(object obj)
	{
		if (!(obj is SourceSpanInfo))
		{
			return false;
		}
		SourceSpanInfo other = (SourceSpanInfo)obj;
		// String comparison by value. Two null paths count as equal, and the same holds for text.
		if (other.filePath != filePath)
		{
			return false;
		}
		if (other.text != text)
		{
			return false;
		}
		if (other.kind != kind)
		{
			return false;
		}
		if (!other.span.Equals(span))
		{
			return false;
		}
		if (!other.order.Equals(order))
		{
			return false;
		}
		if (!other.stamp.Equals(stamp))
		{
			return false;
		}
		return true;
	}
}
