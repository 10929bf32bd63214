/*
 * Declares a pane that loads a document given as a string and can be closed.
 */
namespace GalleRio.GUI
{
	public interface IViewerPaneControl
	{
		void LoadDocument(string document);
		void Close();
	}
}
