/// <summary>
/// Contract that loads a whole file at a path as a byte array.
/// </summary>
public interface IFileReader
{
	byte[] LoadBytes(string path);
}
