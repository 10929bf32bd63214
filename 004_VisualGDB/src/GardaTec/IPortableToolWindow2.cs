namespace GardaTec
{
	/// <summary>
	/// A tool-window model that tells the host whether it stays open when the IDE switches to
	/// another window layout (perspective), and whether it is one of the windows of the portable
	/// subset.
	/// </summary>
	public interface IPortableToolWindow2 : IPortableToolWindow
	{
		/// <summary>
		/// presentInLayout tells whether the window is part of the layout being switched to; null
		/// when the layout does not say.
		/// </summary>
		bool ShouldKeepForPerspective(Perspective perspective, bool? presentInLayout);

		bool IsPortableSubset { get; }
	}
}
