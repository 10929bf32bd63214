/// <summary>
/// Takes written bytes in order (an archive entry being written, a pass-through stream); a sink
/// that holds resources also implements IDisposable.
/// </summary>
public interface ByteSink
{
	void Write(byte[] buffer, int offset, int count);
}
