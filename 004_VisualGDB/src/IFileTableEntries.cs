/// <summary>
/// The entries of the native engine's global file table for one file name (see
/// NativeEngine.g1).
/// </summary>
public interface IFileTableEntries
{
	int Count { get; }

	void GetEntry(int index, out string path, out uint fileId, out ReadOptions2 options);
}
