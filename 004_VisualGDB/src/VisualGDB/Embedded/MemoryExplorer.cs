namespace VisualGDB.Embedded
{
	/// <summary>
	/// Names the memory views go by: the sections that hold a program's code, its initialized data
	/// and its zero-initialized data.
	/// </summary>
	public static class MemoryExplorer
	{
		public const string MainCodeSectionName = ".text";
		public const string MainInitializedDataSectionName = ".data";
		public const string MainZeroDataSectionName = ".bss";
	}
}
