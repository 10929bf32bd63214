/*
 * Declares a handler that takes code-map nodes and returns a bool.
 */
using System.Windows;

namespace Dravidor.LanguageServices.Interfaces
{
	public delegate bool CodeMapGoToHandler(ICodeMapNode[] nodes);
}
