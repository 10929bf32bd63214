/// <summary>
/// Reads and writes the debugged program's memory for the memory views
/// (DebugSessionModel.MemoryManager).
/// </summary>
public interface IDebugMemoryAccessor
{
	/// <summary>
	/// The result's buffer is shorter than asked, or null, where the memory could not be read.
	/// </summary>
	IAsyncOperation<MemoryReadResult> ReadMemoryAsync(ILoadRequest address, int size, MemoryRequestKind kind);

	/// <summary>
	/// Completes with the number of bytes written (0 when the write failed).
	/// </summary>
	IAsyncOperation<int> WriteMemoryAsync(ILoadRequest address, byte[] data, MemoryRequestKind kind);
}
