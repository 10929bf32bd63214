namespace GardaTec.Build
{
	/// <summary>
	/// One cell of a build message as copied to the clipboard, with the header of its column.
	/// </summary>
	public struct MessageColumn
	{
		public readonly string Header;
		public readonly string Text;

		public MessageColumn(string header, string text)
		{
			Header = header;
			Text = text;
		}
	}
}
