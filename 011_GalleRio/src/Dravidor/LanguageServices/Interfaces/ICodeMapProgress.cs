/*
 * Receives progress updates, each a message paired with a numeric value.
 */
namespace Dravidor.LanguageServices.Interfaces
{
	public interface ICodeMapProgress
	{
		void ReportProgress(string text, double progress);
	}

}
