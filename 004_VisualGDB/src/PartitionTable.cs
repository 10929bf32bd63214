/// <summary>
/// The partition table of an ESP-IDF project, as its CSV file lists it (one partition a line:
/// name, type, subtype, offset, size, flags).
/// </summary>
public class PartitionTable
{
	/// <summary>
	/// One partition line of the CSV file. Size is in bytes.
	/// </summary>
	public class PartitionRecord
	{
		public string Name;
		public string Type;
		public string SubType;
		public int Size;
	}
}
