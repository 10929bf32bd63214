/*
 * Defines two status bits, 1 and 2, which add up to 3 when both are set, and a project contract
 * that exposes three paths and a symbol reference database.
 */
using MeldeTia.Cancellation;
using ZalmeZa.Editor.Coordinates;

namespace CppProjectEngine.Annotations
{
	public enum SymbolReferenceStatusFlags
	{
		HasRelocations = 1,
		HasSymbols = 2,
	}

	public interface ICodeAnnotationProject
	{
		string FullPath { get; }
		string PrimaryOutput { get; }
		string ObjectFileDirectory { get; }
		ISymbolReferenceDatabase SymbolDependencies { get; }
	}
}
