namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Ties a presenter to the line element (or element source slot) it was made for, and records
	/// where the last layout put it.
	/// </summary>
	public interface IElementPresenterHolderInternal
	{
		ILineElementPresenter Presenter { get; }
		/// <summary>
		/// The layout generation that last used the presenter; layers drop presenters of older
		/// generations.
		/// </summary>
		int LastLayoutGeneration { get; set; }
		int InlineX { get; set; }
		int InlineWidth { get; set; }
		int SubLineIfWrapped { get; set; }

		void DetachFromElement();
	}
}
