/// <summary>
/// The totals of a reported synchronization and the number of warnings it gave.
/// </summary>
public class SyncResult
{
	public readonly SyncTotals Totals;
	public readonly int WarningCount;

	public SyncResult(SyncTotals totals, int warningCount)
	{
		Totals = totals;
		WarningCount = warningCount;
	}

	public override string ToString()
	{
		return Totals.f() + (WarningCount > 0 ? string.Format(" {0} warnings.", WarningCount) : "");
	}
}
