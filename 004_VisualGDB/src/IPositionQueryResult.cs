/// <summary>
/// The result of a query at one position of a unit in the native engine: completions, a tooltip
/// or a symbol's range (see NativeEngine).
/// </summary>
public interface IPositionQueryResult
{
	void g_2(out int count, out int tokenBytes, out int lineBytes);

	int e_2(byte[] tokens, int tokenBytes, byte[] lines, int lineBytes);

	void c_2(out int b, out int d, out int c, out int a);

	void a_2(out CompletionMetadata metadata);

	int h(int index, NativeEngine engine, out int b, out int a, out int d, out int g, out int c, out int f);

	void b_2(out string end, out string begin);
}
