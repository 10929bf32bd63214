using System;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.Tools
{
	/// <summary>
	/// A timer that ticks on the UI thread every <c>periodMs</c> milliseconds, running at once
	/// unless created stopped.
	/// </summary>
	public class PortableTimer : DispatcherTimer
	{
		public PortableTimer(double periodMs, EventHandler tick, bool start = true, DispatcherPriority? priority = null, Dispatcher dispatcher = null)
			: base(priority ?? DispatcherPriority.Normal, dispatcher ?? Dispatcher.CurrentDispatcher)
		{
			Interval = TimeSpan.FromMilliseconds(periodMs);
			Tick += tick;
			IsEnabled = start;
		}
	}
}
