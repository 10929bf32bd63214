namespace Dravidor.GUI.Portable.Controls.Basic
{
	/// <summary>
	/// A flat button that shows a small down triangle; a click opens the list it stands for (the
	/// build message list's include chain and entity popups).
	/// </summary>
	public class DropDownTriangle : HoverButton
	{
		public DropDownTriangle()
		{
			Content = new ComputedGlyphPresenter { Glyph = ComputedGlyphType.DownTriangle, BaseSize = 8 };
		}
	}
}
