/// <summary>
/// The symbols and data that a parse found in one file (see IParsedFileSet).
/// </summary>
public interface IFileParseResult
{
	/// <summary>
	/// The number of symbols.
	/// </summary>
	int b_2 { get; }

	/// <summary>
	/// The size of the data in bytes.
	/// </summary>
	int c_2 { get; }

	void a_2(int index, out string name, out int line, out string alternateName, out AccessFlagSet flags, out uint kind);

	/// <summary>
	/// Copies the data and returns the number of bytes copied.
	/// </summary>
	int e_2(byte[] buffer, int size);
}
