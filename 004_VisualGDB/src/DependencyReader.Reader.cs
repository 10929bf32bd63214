using System;

public partial class DependencyReader : IDisposable
{
	IncludeGraphHandle _Graph;
	readonly CppSession _Session;
	readonly DependencyFlags _Flags;

	/// <summary>
	/// Takes ownership of the graph: Dispose releases it.
	/// </summary>
	public DependencyReader(CppSession session, IncludeGraphHandle graph, DependencyFlags flags)
	{
		_Session = session;
		_Graph = graph;
		_Flags = flags;
	}

	/// <summary>
	/// The entities of a file that the graph holds, exported with the blocks that the reader was
	/// opened for (read by Document2); null when the graph is gone or the export fails.
	/// </summary>
	public byte[] GetEntityData(string path)
	{
		return _Graph?.f_2(path, _Flags, true);
	}

	/// <summary>
	/// The graph is still there and still the current one of its engine (the parse it holds is not
	/// outdated).
	/// </summary>
	public bool IsValid()
	{
		return _Graph != null && _Session != null && _Session.IsCurrent(_Graph);
	}

	/// <summary>
	/// The include graph the reader reads; a caller may borrow it while the reader lives.
	/// </summary>
	public IncludeGraphHandle p => _Graph;

	/// <summary>
	/// Where the symbol under the cursor is declared and defined; null when the graph is gone or
	/// has no data for it.
	/// </summary>
	public CppSession.DependencyData CollectReferences(SymbolInfo cursor, string file, bool isMainFile, int futureProofingControl)
	{
		if (_Graph == null)
			return null;
		int length;
		byte[] data = _Graph.n(cursor, file, isMainFile, futureProofingControl, out length);
		if (data == null)
			return null;
		return new CppSession.DependencyData(data, Math.Min(length, data.Length));
	}

	/// <summary>
	/// What the engine parsed from a file of the unit, with the entity export of the blocks the
	/// reader was opened for; default results when the graph is gone.
	/// </summary>
	public ParseResults Export(string path)
	{
		if (_Graph == null)
			return default(ParseResults);
		ParseResults results = _Graph.ExportResults(path);
		results.EntityData = GetEntityData(path);
		return results;
	}

	/// <summary>
	/// Where the macro is defined as seen from the byte offset of the file (its file and the byte
	/// offset of its #define); a default location when it is not defined there.
	/// </summary>
	public CppSession.SourceLocation ResolveDefinition(string file, int offset, string macroName)
	{
		if (_Graph == null)
			return default(CppSession.SourceLocation);
		return _Graph.ResolveMacro(file, offset, macroName);
	}

	public byte[] GetData(ContentKind2 kind)
	{
		return _Graph?.GetContent(kind);
	}

	/// <summary>
	/// The parse ran to its end (it was not cut short by a newer edit).
	/// </summary>
	public bool IsComplete => _Graph != null && _Graph.IsComplete;

	public void Dispose()
	{
		NativeObjectReleaser.Release(_Graph, true);
		_Graph = null;
	}
}
