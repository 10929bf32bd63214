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

/// <summary>
/// These strings are kind names compared as text, so spelling and case must stay exactly as
/// written.
/// </summary>
internal static class BuildArtifactKinds
{
	public const string ExecutableKind = "EXECUTABLE";
	public const string StaticLibraryKind = "STATIC_LIBRARY";
	public const string SharedLibraryKind = "SHARED_LIBRARY";
	public const string GccKind = "GCC";
	public const string SingleFileKind = "SINGLE_FILE";
}

public static class AccessPolicies
{
	/// <summary>
	/// Each value is a separate bit, so a mask such as Read | Write (3) can carry several rights at
	/// once, and None (0) means no right is set.
	/// </summary>
	[Flags]
	public enum AccessFlags
	{
		None = 0,
		Read = 1,
		Write = 2,
		Execute = 4
	}

	public interface IAccessProcessor
	{
		IAccessContext Context { get; }
		IAccessOptions Options { get; }
		ProjectInfo2 Process(IAccessRequest request);
	}

	public interface IExtendedAccessProcessor : IEndpointPair
	{
		AccessFlags Secondary { get; }
	}
}

/// <summary>
/// The values are distinct powers of two, so options combine with |; for example, Primary |
/// Tertiary is 5.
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
/// The members take their default values 0 to 3 in the order shown, so None is the
/// default(Priority3) value and inserting a member renumbers the ones after it.
/// </summary>
public enum Priority3
{
	None,
	Low,
	Medium,
	High
}

/// <summary>
/// The Enum constraint needs C# 7.3 or later.
/// </summary>
public interface ISettingWriter<Ty> where Ty : Enum
{
	void Write(Ty type, string value);
}

public interface ILogWriter
{
	void Log(ILogSink sink, string format, object[] args);
}

[ComVisible(false)]
public delegate void CompletionHandler();

/// <summary>
/// Compact and Verbose sit on separate bits, so a value can hold both, and code reading the mask
/// has to decide which one wins.
/// </summary>
[Flags]
public enum ExportOptions
{
	None = 0,
	Compact = 1,
	Verbose = 2,
	Recursive = 4
}

/// <summary>
/// The class, new() constraint lets an implementation create an empty Ty itself.
/// </summary>
public interface IEntityContainer<Ty> where Ty : class, new()
{
	Ty Item { get; }
	event ArgsEventHandler<IEntityContainer<Ty>, ValueEventArgs<Ty>> ItemChanged;
}

public interface ISourceAnalyzer : ISourceBase, IFileSession, IDisposable, IDisposableResource
{
	IEnumerable<DocumentRun> FindIssues(ISourceDocument buffer, SourceRange range, CodeActionOptions options, out SourceRange? outline);
	string[] GetSuggestions(ISourceDocument buffer, SourceCoordinates position);
	string Format(ISourceDocument buffer, SourceCoordinates position, string previousName);
}

public interface IRangeProvider : ILimitBase
{
	int? Limit { get; }
	int? GetMinimum();
	int? GetMaximum();
}

public static class EditorContracts
{
	public interface IEditorContext : IEndpointPair
	{
		ExpressionBase Expression { get; }
		SourceCoordinates Position { get; }
	}

	public interface IEditorHost
	{
		IEditorHostState State { get; }
	}
}

public interface IStatementRewriter<_Statement, _NewStatementArgs> where _Statement : ComponentReference
{
	string Label { get; }
	VariableModel.IVariableSource Rewrite(IStatementFactory<_Statement, _NewStatementArgs> factory, BuildLog2 log, CommandArguments arguments, IRewriteLogger logger, bool flag);
}

public interface IModelConverter<TModel, TSmallUpdateClass>
{
	TModel Convert(IModelSource source);
}

internal interface ITraceParameterFactory : IDebugSettingsValidator, DebugSettings, IConverterInfo
{
	VisualGDB.GDBSessionLaunchOptions.TraceDebugParameters CreateTraceParameters(object settings);
}

public interface ILayoutListener
{
	void OnLayoutPassCompleted(ILayoutPass[] passes);
}

public interface IImportResolver : IImportBase
{
	void ResolveImports(List<IImportItem> items, out List<string> messages, string context, Action<string> logger);
}

/// <summary>
/// Failure is 0, so default(ResultKind) and an unset field both read as Failure.
/// </summary>
public enum ResultKind
{
	Failure,
	Success
}

public interface IChunkFactory
{
	/// <summary>
	/// The class, new() constraint lets the factory create each chunk type without arguments.
	/// </summary>
	IWritableValueSource<TChunk> CreateChunk<TChunk>() where TChunk : class, new();
}

public interface IIndexedSource
{
	int Index { get; }
	ISourceReference Source { get; }
	string Describe();
}

public interface IProjectSession : ISessionBase, IDisposable
{
	IProjectSession2 CreateSession(IProjectRef project, ISessionConfig config);
	IFileSession Evaluate(IDocumentHandle2 document, IProjectSession2 session);
	ISemanticOutlineParser OutlineParser { get; }
	IDecodable Options { get; }
	Type ValueType { get; }
	string Version { get; }
	string Path { get; }
}
