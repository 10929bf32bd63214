/*
 * Displays an array of compiler flag strings.
 */
namespace CppProjectEngine.Interfaces
{
	public interface ICFLAGSDisplayer
	{
		void DisplayFlags(string[] flags);
	}
}
