/*
 * Carries the rule that became active, or null when no rule matched the value.
 */
using System;

namespace Dravidor.GUI.WPF.Controls.RuleBased
{
	public class ActiveMappingChangedEventArgs : EventArgs
	{
		public readonly PresentationRule ActiveMapping;

		public ActiveMappingChangedEventArgs(PresentationRule activeMapping)
		{
			this.ActiveMapping = activeMapping;
		}
	}
}
