/// <summary>
/// The native engine's store of sources to parse (see NativeEngine).
/// </summary>
public interface NativeSourceStore
{
	mb3 c_2(fa3[] files, int count);

	mb3 b_2(int count, string[] names, int[] scopes);

	/// <summary>
	/// A new in-memory source for an offline parse.
	/// </summary>
	IInMemorySource a_2();
}
