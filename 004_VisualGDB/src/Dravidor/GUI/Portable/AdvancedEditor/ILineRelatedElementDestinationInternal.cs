namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public interface ILineRelatedElementDestinationInternal : ILineRelatedElementDestination
	{
		/// <summary>
		/// Takes the holder's presenter onto this layer. False when the layer cannot show this
		/// kind of presenter.
		/// </summary>
		bool AttachPresenter(IElementPresenterHolderInternal holder);
	}
}
