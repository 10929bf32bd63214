/*
 * Declares shared contracts, option flag enums, priority and result enums, and string constants
 * naming build artifact kinds, with no behavior of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public interface ILabeledEnumSource
{
	string Label { get; }
	Enum Kind { get; }
}

internal static class BuildArtifactKinds
{
	public const string ExecutableKind = "EXECUTABLE";
	public const string StaticLibraryKind = "STATIC_LIBRARY";
	public const string SharedLibraryKind = "SHARED_LIBRARY";
	public const string GccKind = "GCC";
	public const string SingleFileKind = "SINGLE_FILE";
}

/// <summary>
/// Each member is a distinct bit, so options combine with bitwise OR, and None (zero) means no
/// option set.
/// </summary>
[Flags]
public enum ProcessingOptions
{
	None = 0,
	Primary = 1,
	Secondary = 2,
	Tertiary = 4,
	Quaternary = 8,
	Quinary = 16
}

/// <summary>
/// Members take implicit values 0 to 3 in declared order, so a numeric comparison ranks High
/// highest.
/// </summary>
public enum Priority3
{
	None,
	Low,
	Medium,
	High
}

public interface ISettingWriter<Ty> where Ty : Enum
{
	void Write(Ty type, string value);
}

[ComVisible(false)]
public delegate void CompletionHandler();

[Flags]
public enum ExportOptions
{
	None = 0,
	Compact = 1,
	Verbose = 2,
	Recursive = 4
}

public interface IEntityContainer<Ty> where Ty : class, new()
{
	Ty Item { get; }
	event ArgsEventHandler<IEntityContainer<Ty>, ValueEventArgs<Ty>> ItemChanged;
}

/// <summary>
/// Failure is zero, so a default or uninitialized ResultKind reads as Failure.
/// </summary>
public enum ResultKind
{
	Failure,
	Success
}

public interface IChunkFactory
{
	IWritableValueSource<TChunk> CreateChunk<TChunk>() where TChunk : class, new();
}
