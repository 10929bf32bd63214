/*
 * Event arguments that carry the newly active presentation rule in a read-only field set by the
 * constructor.
 */
using System;

namespace Dravidor.GUI.WPF.Controls.RuleBased
{
	public class ActiveMappingChangedEventArgs : EventArgs
	{
		public readonly PresentationRule ActiveMapping;
		public ActiveMappingChangedEventArgs(PresentationRule activeMapping)
		{
			ActiveMapping = activeMapping;
		}
	}
}
