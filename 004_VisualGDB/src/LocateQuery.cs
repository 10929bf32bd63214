/// <summary>
/// Names one recorded expression by the ID it was recorded under.
/// </summary>
public class LocateQuery
{
	public readonly int RecordID;

	public LocateQuery(int recordID)
	{
		RecordID = recordID;
	}
}
