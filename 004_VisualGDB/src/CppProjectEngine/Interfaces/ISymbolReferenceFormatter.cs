/*
 * Tells reference formatting whether to show full file paths.
 */
namespace CppProjectEngine.Interfaces
{
	public interface ISymbolReferenceFormatter
	{
		bool ShowFullFilePaths { get; }
	}
}
