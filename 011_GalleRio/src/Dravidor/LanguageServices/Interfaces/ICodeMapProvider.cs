/*
 * Gets the current project's code-map window, which hands out owned transactions that are finished
 * through Complete.
 */
using System.Windows;

namespace Dravidor.LanguageServices.Interfaces
{
	public interface ICodeMapProvider
	{
		ICodeMapWindow CreateOrGetCodeMapForCurrentProject();
		void SetEntityAtCursorLocation(string selectedEntityId);
	}

	public interface ICodeMapWindow
	{
		IOwnedCodeMapTransaction BeginTransaction();
	}

	public interface IOwnedCodeMapTransaction : ICodeMapTransaction
	{
		void Complete();
	}

}
