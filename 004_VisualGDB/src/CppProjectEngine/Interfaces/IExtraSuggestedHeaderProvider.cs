/*
 * Supplies extra header suggestions for a source file, given the directory already typed.
 */
using ZalmeZa.Documents;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IExtraSuggestedHeaderProvider
	{
		SuggestedHeaderFile[] GetSuggestedHeaderFiles(string sourceFile, string alreadyTypedDirectory);
	}
}
