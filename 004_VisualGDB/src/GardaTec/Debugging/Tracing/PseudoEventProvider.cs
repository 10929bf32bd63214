using System;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// Holds the pseudo event that event lists show after the last recorded event, and tells them
	/// when it is replaced or cleared.
	/// </summary>
	public class PseudoEventProvider
	{
		TrailingPseudoEvent _PseudoEvent;

		public TrailingPseudoEvent PseudoEvent
		{
			get => _PseudoEvent;
			set
			{
				if (_PseudoEvent == value)
					return;
				_PseudoEvent = value;
				PseudoEventCleared?.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler PseudoEventCleared;
	}
}
