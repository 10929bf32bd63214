using System;
using System.Windows;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.Tools
{
	/// <summary>
	/// Runs the tick handler on the control's dispatcher only while the control is visible; the
	/// timer starts stopped and follows IsVisible from Loaded on.
	/// </summary>
	public class VisibilityBasedTimer : IDisposable
	{
		readonly DispatcherTimer _Timer;
		readonly Action _TickHandler;
		bool _Disposed;

		public VisibilityBasedTimer(FrameworkElement control, int period, Action tickHandler, DispatcherPriority? priority = null)
		{
			_TickHandler = tickHandler;
			if (control == null || period <= 0 || tickHandler == null)
				return;

			_Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(period), priority ?? DispatcherPriority.Normal, HandleTick, control.Dispatcher) { IsEnabled = false };
			control.Loaded += (s, e) => _Timer.IsEnabled = !_Disposed && control.IsVisible;
			control.IsVisibleChanged += (s, e) => _Timer.IsEnabled = !_Disposed && control.IsVisible;
		}

		void HandleTick(object sender, EventArgs e)
		{
			// A failing tick is logged and the timer keeps running.
			try
			{
				_TickHandler();
			}
			catch (Exception ex)
			{
				Services.PortableGUIService.LogException(ex, "Timer tick failed");
			}
		}

		/// <summary>
		/// Stops the timer for good: the control becoming visible again no longer starts it.
		/// </summary>
		public void Dispose()
		{
			_Disposed = true;
			if (_Timer != null)
				_Timer.IsEnabled = false;
		}

		/// <summary>
		/// Returns null for a null control or a zero period.
		/// </summary>
		public static VisibilityBasedTimer Set(FrameworkElement control, int period, Action tickHandler, DispatcherPriority? priority = null)
		{
			if (control == null || period == 0)
				return null;
			return new VisibilityBasedTimer(control, period, tickHandler, priority);
		}
	}
}
