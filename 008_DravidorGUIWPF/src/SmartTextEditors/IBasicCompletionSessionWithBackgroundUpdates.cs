/*
 * Extends a basic completion session with an event raised when its selection is updated.
 */
using System;
using Dravidor.GUI.WPF.SmartTextEditors;
using Dravidor.GUI.Portable.SmartTextEditors;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
	public interface IBasicCompletionSessionWithBackgroundUpdates : IBasicCompletionSession
	{
		event EventHandler<CompletionSelectionUpdatedEventArgs> SelectionUpdated;
	}
}
