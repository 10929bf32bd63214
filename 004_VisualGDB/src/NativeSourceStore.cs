/// <summary>
/// The native engine's store of sources to parse (see NativeEngine).
/// </summary>
public interface NativeSourceStore
{
	IParsedFileSet c_2(ParseFileEntry[] files, int count);

	IParsedFileSet b_2(int count, string[] names, int[] scopes);

	/// <summary>
	/// A new in-memory source for an offline parse.
	/// </summary>
	IInMemorySource a_2();
}
