/*
 * Looks up a documentation URL and labels for a symbol in a project, given its unique name and
 * kind.
 */
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Documents;

namespace CppProjectEngine.Interfaces
{
	public interface ISymbolDocumentationLocator
	{
		DocumentationSummary LookupDocumentationURL(ProjectCodeSense project, Localizer uniqueSymbolName, SymbolKind tokenType);
	}
}
