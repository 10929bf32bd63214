/// <summary>
/// The result of a symbol lookup at one position (CppSession.CreateSymbolQuery), copied out of
/// the engine's query before the session releases it: Count entries in the token and line
/// buffers, as for completions. A default value means that nothing was found.
/// </summary>
public struct SymbolQuery
{
	public readonly int Count;
	public readonly byte[] Tokens;
	public readonly byte[] Lines;

	public SymbolQuery(vt4 result, NativeEngine engine)
	{
		int count, tokenBytes, lineBytes;
		result.g_2(out count, out tokenBytes, out lineBytes);
		Tokens = new byte[tokenBytes];
		Lines = new byte[lineBytes];
		int available = (tokenBytes == 0) ? 0 : result.e_2(Tokens, tokenBytes, Lines, lineBytes);
		Count = System.Math.Min(count, available);
	}
}
