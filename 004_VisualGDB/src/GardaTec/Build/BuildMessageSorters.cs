namespace GardaTec.Build
{
	/// <summary>
	/// The column that the build message list is sorted by; None keeps the order of arrival.
	/// </summary>
	public enum BuildMessageSorters
	{
		None,
		BySeverity,
		ByProject,
		ByEntity,
		ByLine,
		ByDescription,
	}
}
