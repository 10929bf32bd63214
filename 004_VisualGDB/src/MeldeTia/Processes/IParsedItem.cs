namespace MeldeTia.Processes
{
	/// <summary>
	/// A line of a tool's output as a rule parsed it: the values that the rule's fields took from
	/// the line (the matches that the regex editor lists for its sample lines).
	/// </summary>
	public interface IParsedItem
	{
	}
}
