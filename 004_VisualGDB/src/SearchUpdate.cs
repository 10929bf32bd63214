/// <summary>
/// The engine-wide progress of indexing: the file being handled and the counts.
/// </summary>
public struct SearchUpdate
{
	/// <summary>
	/// The file being indexed.
	/// </summary>
	public string a;

	/// <summary>
	/// The file whose entry of the global file table is being updated.
	/// </summary>
	public string b;

	/// <summary>
	/// The total number of files.
	/// </summary>
	public int c;

	/// <summary>
	/// The number of files done.
	/// </summary>
	public int d;

	/// <summary>
	/// The global file table is being updated.
	/// </summary>
	public bool g;
}
