/// <summary>
/// A variable's value as it was recorded, with the ID of the recorded expression.
/// </summary>
public class RecordedMemoryChunk
{
	public DataNode Node;
	public LocateQuery Location;
}
