/// <summary>
/// The include graph and parsed data of a translation unit in the native engine (see
/// NativeEngine).
/// </summary>
public interface IncludeGraphHandle
{
	/// <summary>
	/// The unit includes the file.
	/// </summary>
	bool l(string path);

	/// <summary>
	/// The exported data of the entities of a file (read by Document2).
	/// </summary>
	byte[] f_2(string filter, DependencyFlags flags, bool catchExceptions);

	/// <summary>
	/// The values of the entities named when the graph was opened (read by ObjectDeserializer).
	/// </summary>
	byte[] k();

	SymbolInfo[] j(string file, int line, string contents, ReferenceFilter filter, UnitHandle unit, int lineFilter, NativeEngine engine);

	void p(string file, uint detail, out SymbolInfo symbol);

	/// <summary>
	/// The graph is still the current one of its engine.
	/// </summary>
	bool g_2(NativeEngine engine);

	/// <summary>
	/// The locations of a symbol's declarations and definitions (read by CppSession.DependencyData):
	/// a buffer and the length of its valid part.
	/// </summary>
	byte[] n(SymbolInfo cursor, string file, bool isMainFile, int futureProofingControl, out int length);

	/// <summary>
	/// The skipped ranges, parsed tokens and errors of a file of the unit.
	/// </summary>
	DependencyReader.ParseResults ExportResults(string path);

	/// <summary>
	/// The definition of a macro as seen from a byte offset of a file.
	/// </summary>
	CppSession.SourceLocation ResolveMacro(string file, int offset, string macroName);

	byte[] GetContent(ContentKind2 kind);

	/// <summary>
	/// The parse that made the graph ran to its end.
	/// </summary>
	bool IsComplete { get; }
}
