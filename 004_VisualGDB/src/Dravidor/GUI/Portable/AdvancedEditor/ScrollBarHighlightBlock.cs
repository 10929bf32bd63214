namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// One overlay block: Length pixels of the track from Start. A default block has length 0.
	/// </summary>
	public struct ScrollBarHighlightBlock
	{
		public readonly ScrollBarBlockAttributes Attributes;
		public readonly int Start;
		public readonly int Length;

		public ScrollBarHighlightBlock(ScrollBarBlockAttributes attributes, int start, int length)
		{
			Attributes = attributes;
			Start = start;
			Length = length;
		}

		public int End => Start + Length;
	}
}
