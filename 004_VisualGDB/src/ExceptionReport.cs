/// <summary>
/// An exception report made of fixed values.
/// </summary>
public class ExceptionReport : IExceptionReport
{
	public ExceptionReport(string summary, IDisplayInfo[] entries)
	{
		Summary = summary;
		Entries = entries;
	}

	public string Summary { get; }
	public IDisplayInfo[] Entries { get; }

	public override string ToString()
	{
		return Summary;
	}
}
