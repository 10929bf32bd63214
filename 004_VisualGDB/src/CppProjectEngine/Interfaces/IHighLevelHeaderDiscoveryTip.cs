/*
 * A tip with text, a button label, an action and an event.
 */
using System;

namespace CppProjectEngine.Interfaces
{
	public interface IHighLevelHeaderDiscoveryTip
	{
		string Text { get; }
		string ButtonText { get; }
		void Execute();
		event EventHandler HighLevelFixAttempted;
	}
}
