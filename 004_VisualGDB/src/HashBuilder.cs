/// <summary>
/// Accumulates an int hash: each addition multiplies the running value by a fixed constant and adds
/// the new value, so order matters.
/// </summary>
internal struct HashBuilder
{
	public int HashValue;

	public static HashBuilder FromInt(int v)
	{
		return new HashBuilder { HashValue = v };
	}

	public void AddInt(int v)
	{
		HashValue = HashValue * -1521134295 + v;
	}

	public void AddHash(HashBuilder other)
	{
		HashValue = HashValue * -1521134295 + other.HashValue;
	}

	public void AddNullable(HashBuilder? other)
	{
		// An absent value leaves the hash unchanged.
		if (other.HasValue)
			HashValue = HashValue * -1521134295 + other.Value.HashValue;
	}

	public void Mix(EntityId self, Emitter emitter, Diagnostics3 diagnostics)
	{
	}

	public override string ToString()
	{
		return string.Format("0x{0:x8}", (uint)HashValue);
	}
}
