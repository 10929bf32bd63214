/// <summary>
/// What a directory synchronization did: files copied (and their bytes), files left as they were
/// because the target already had them, and directories created. default(SyncTotals) is a
/// synchronization that did nothing.
/// </summary>
public struct SyncTotals
{
	public int FilesTransferred;
	public long BytesTransferred;
	public int FilesUpToDate;
	public int DirectoriesCreated;

	/// <summary>
	/// The totals of two synchronizations together.
	/// </summary>
	public static SyncTotals k(SyncTotals first, SyncTotals second)
	{
		return new SyncTotals
		{
			FilesTransferred = first.FilesTransferred + second.FilesTransferred,
			BytesTransferred = first.BytesTransferred + second.BytesTransferred,
			FilesUpToDate = first.FilesUpToDate + second.FilesUpToDate,
			DirectoriesCreated = first.DirectoriesCreated + second.DirectoriesCreated,
		};
	}

	/// <summary>
	/// A one-line summary for the user, e.g. "3 files transferred (1.2 KB), 10 files up to date."
	/// </summary>
	public string f()
	{
		return string.Format("{0} files transferred ({1}), {2} files up to date.", FilesTransferred, KeyValueSplitter.FormatSize(BytesTransferred, true), FilesUpToDate);
	}

	public override string ToString()
	{
		return f() + string.Format(" {0} directories created.", DirectoriesCreated);
	}
}
