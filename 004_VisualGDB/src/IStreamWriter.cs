/// <summary>
/// Contract for writing Payload objects to an output and then closing it.
/// </summary>
public interface IStreamWriter
{
	void Write(Payload payload);
	void Close();
}
