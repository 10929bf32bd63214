/// <summary>
/// The recorded value of one traced item in one event: the event's data and where the value
/// starts in it.
/// </summary>
public struct TracedData
{
	public readonly byte[] Data;
	public readonly int Offset;

	public TracedData(byte[] data, int offset)
	{
		Data = data;
		Offset = offset;
	}

	/// <summary>
	/// The bytes from the value's start to the end of the event's data.
	/// </summary>
	public int Length => Data == null ? 0 : Data.Length - Offset;

	/// <summary>
	/// A default value holds no data.
	/// </summary>
	public bool IsValid => Data != null;
}
