/*
 * Event arguments that carry one string value to event handlers.
 */
using System;

namespace GalleRio.GUI
{
	public class TextChangedEventArgs : EventArgs
	{
		/// <summary>
		/// A public field that stays null unless the sender assigns it.
		/// </summary>
		public string	NewText;
	}	
}
