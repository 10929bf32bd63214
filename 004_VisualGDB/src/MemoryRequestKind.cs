/// <summary>
/// What a memory request reads or writes: the program's memory.
/// </summary>
public enum MemoryRequestKind
{
	Memory,
}
