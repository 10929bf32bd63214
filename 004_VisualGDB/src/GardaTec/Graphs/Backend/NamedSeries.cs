namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// A series that has a name (the plotted expression), shown in the legend and used as its
	/// column title when exported.
	/// </summary>
	public interface NamedSeries
	{
		string Name { get; }
	}
}
