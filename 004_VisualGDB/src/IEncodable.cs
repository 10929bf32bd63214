/// <summary>
/// An instruction that is ready to be written: its length in bytes, and Emit to write it into
/// memory at a position; Emit returns the number of bytes written.
/// </summary>
public interface IEncodable
{
	int Size { get; }
	int Emit(byte[] mem, int pc);
}
