/*
 * A code-map transaction lets a command read the selection, find or create nodes by unique ID, and
 * add links.
 */
namespace Dravidor.LanguageServices.Interfaces
{
	public interface ICodeMapTransaction
	{
		ICodeMapNode[] SelectedNodes { get; }
		ICodeMapNode FindNode(string uniqueId);
		ICodeMapNode CreateNode(string uniqueId);
		void CreateLinkIfMissing(ICodeMapNode sourceNode, ICodeMapNode destNode, CodeMapLinkType linkType);
		void SetInfoText(string text);
		ICodeMapNode[] GetAllGraphNodes();
	}
}
