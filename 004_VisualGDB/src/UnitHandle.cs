/// <summary>
/// A translation unit opened in the native engine (see NativeEngine). Lines and columns are
/// one-based.
/// </summary>
public interface UnitHandle
{
	/// <summary>
	/// The unit's parsed data has changed since it was last read.
	/// </summary>
	bool p { get; }

	/// <summary>
	/// Opens the unit's include graph and parsed data; labels name the entities to export.
	/// </summary>
	IncludeGraphHandle r(AccessFlags2 mode, int labelCount, string[] labels);

	void a_2(bool hasList, int count, string[] lines);

	void t();

	string o(char separator, char tokenSeparator);

	void h(bool changed);

	byte[] c_2(string filters, string[] providers, int providerCount);

	IPositionQueryResult f_2(string file, int line, int column, CompletionFlags flags, string prefix, string contents, int itemKind, string qualifiedSymbol);

	byte[] k(string symbol, int indexMSB, int indexLSB, int mask, int value);

	byte[] e_2(string file, int line);

	byte[] m(string relPath, int detail);

	byte[] s(string symbol, int line, int fromColumn, int toColumn, int narrowToMask, int lexFlags);
}
