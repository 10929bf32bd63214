/// <summary>
/// Where the tables of a symbol index are read from: a file or a block of memory.
/// </summary>
public interface IDataSource
{
	/// <summary>
	/// The given number of bytes at the offset.
	/// </summary>
	byte[] a(long offset, int length);
}
