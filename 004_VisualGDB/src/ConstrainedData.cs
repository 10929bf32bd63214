/// <summary>
/// A block of the target's memory read for the memory view: its start and its bytes.
/// </summary>
public class ConstrainedData
{
	public ILinearAddress Start;
	public byte[] Data;
}
