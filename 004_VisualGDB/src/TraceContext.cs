/// <summary>
/// The extent of the traced data that a chain block reads at the address its operand gives, as
/// offsets from that address: Start inclusive, End exclusive. A block whose extent cannot be read
/// is recorded as absent instead of failing the whole record.
/// </summary>
public class TraceContext
{
	public readonly int Start;
	public readonly int End;

	public TraceContext(int start, int end)
	{
		Start = start;
		End = end;
	}

	public int Size => End - Start;

	public override string ToString() => $"[{Start}, {End})";
}
