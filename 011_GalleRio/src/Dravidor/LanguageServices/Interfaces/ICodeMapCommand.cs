/*
 * A code-map command names itself from the selected nodes, runs inside a transaction while
 * reporting progress, and can be aborted.
 */
namespace Dravidor.LanguageServices.Interfaces
{
	public interface ICodeMapCommand
	{
		CodeMapNodeType[] SupportedNodeTypes { get; }

		string GetName(ICodeMapNode[] selectedNodes);
		void Invoke(ICodeMapTransaction transaction, ICodeMapProgress progress);
		void Abort();

		string ProgressOpName { get; }

	}

}
