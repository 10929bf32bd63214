/*
 * Defines value types for build diagnostics, flagged text and cache statistics, and each one
 * formats its fields in ToString.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using VisualGDBExtensibility;

public struct CompileDiagnostic
{
	public string FileName;
	public string Message;
	public string Category;
	public int Line;
	public int Column;
	public MessageType Severity;
	public int Code;
	public byte[] RawData;

	public override string ToString()
	{
		// Category and RawData are left out of the text.
		return string.Format("{0}:({1},{2}): {3} {4}: {5}", FileName, Line, Column, Severity, Code, Message);
	}
}

public struct TaggedText
{
	public VarFlags Flags;
	public string Text;
	/// <summary>
	/// True when any bit of f is set, not only when all of them are.
	/// </summary>
	public bool HasFlag(VarFlags f) { return (Flags & f) != 0; }
	public bool IsFlagged { get { return HasFlag(VarFlags.HasAnyChildren); } }
	public override string ToString()
	{
		string s = Text;
		// Zero flags add no suffix.
		if (Flags != 0)
			s += string.Format(" [{0}]", Flags);
		return s;
	}
}

[Serializable()]
public struct CacheStatistics
{
	public uint UniqueSets, Strings, MemoryBytes, UncachedSets;
	public override string ToString()
	{
		// Integer division truncates, so 3,000,000 bytes shows as 2MB.
		return string.Format("{0} unique sets ({1} uncached), {2} strings, {3}MB", UniqueSets, UncachedSets, Strings, MemoryBytes / 1048576);
	}
}
