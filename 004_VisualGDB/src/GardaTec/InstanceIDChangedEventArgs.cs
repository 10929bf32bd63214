/*
 * Event data for InstanceIDChanged, carrying the tool window's new instance ID.
 */
using System;

namespace GardaTec
{
	public class InstanceIDChangedEventArgs : EventArgs
	{
		public readonly string NewInstanceID;

		public InstanceIDChangedEventArgs(string newInstanceID)
		{
			NewInstanceID = newInstanceID;
		}
	}
}
