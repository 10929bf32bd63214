/// <summary>
/// The entries of the native engine's global file table for one file name (see
/// NativeEngine.g1).
/// </summary>
public interface cz5
{
	int a_2 { get; }

	void b_2(int index, out string path, out uint fileId, out ReadOptions2 options);
}
