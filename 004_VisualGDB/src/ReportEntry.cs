/// <summary>
/// One decoded field of an exception report: its name and its value as text.
/// </summary>
public class ReportEntry : IDisplayInfo
{
	public ReportEntry(string displayName, string description)
	{
		DisplayName = displayName;
		Description = description;
	}

	public string DisplayName { get; }
	public string Description { get; }

	public override string ToString()
	{
		return DisplayName + ": " + Description;
	}
}
