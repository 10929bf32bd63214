/*
 * Single entry point that runs a refactor script, taking no arguments and returning nothing.
 */
namespace CppProjectEngine.CodeExplorer
{
	public interface IRefactorScriptRunner
	{
		void RunRefactorScript();
	}
}
