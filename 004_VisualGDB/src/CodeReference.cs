/// <summary>
/// A place in generated code: an offset from the start of the shard that holds it. Its address
/// is known once the shard is placed in target memory (CodeReferenceExtensions2.GetAddress).
/// </summary>
public class CodeReference
{
	public Shard BaseShard;
	public ulong Offset;

	public CodeReference(Shard baseShard, ulong offset)
	{
		BaseShard = baseShard;
		Offset = offset;
	}

	public override string ToString()
	{
		return BaseShard == null ? string.Format("+0x{0:x}", Offset) : string.Format("0x{0:x8}", BaseShard.GetBaseLocation() + Offset);
	}
}
