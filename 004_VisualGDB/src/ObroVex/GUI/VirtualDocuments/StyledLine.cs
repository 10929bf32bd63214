namespace ObroVex.GUI.VirtualDocuments
{
	/// <summary>
	/// A line of a saved AI session as the viewer shows it, coloured by who wrote it.
	/// </summary>
	public class StyledLine
	{
		public readonly LogLevel3 Type;
		public readonly string Line;

		public StyledLine(LogLevel3 type, string line)
		{
			Type = type;
			Line = line;
		}
	}
}
