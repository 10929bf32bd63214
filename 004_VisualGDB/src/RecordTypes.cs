/// <summary>
/// Groups two plain data structs: a labelled entry with an offset, and an entry holding value,
/// index and count.
/// </summary>
internal static class RecordTypes
{
	public struct NameEntry
	{
		public string Label;
		public int GcOffset;
	}

	public struct CountEntry
	{
		public int Value;
		public int Index;
		public int GcCount;
	}
}
