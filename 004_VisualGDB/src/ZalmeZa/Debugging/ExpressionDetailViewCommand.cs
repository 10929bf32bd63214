namespace ZalmeZa.Debugging
{
	/// <summary>
	/// What a detail viewer asks its host to do with the detail it shows.
	/// </summary>
	public enum ExpressionDetailViewCommand
	{
		/// <summary>
		/// Open the detail in a window or document of its own (an editor for a string, the memory
		/// window for memory, the graph window for a plot).
		/// </summary>
		ViewAsDocument,
	}
}
