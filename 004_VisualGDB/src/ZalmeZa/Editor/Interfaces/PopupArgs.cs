namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// What a clicked annotation link shows: a content for a popup (a presenter factory's model)
	/// or a menu (MenuModel).
	/// </summary>
	public class PopupArgs
	{
		public PopupArgs(IPopupHost content)
		{
			Content = content;
		}

		public IPopupHost Content { get; }
	}
}
