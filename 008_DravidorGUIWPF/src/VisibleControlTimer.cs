/*
 * A DispatcherTimer that runs only while its UserControl is both loaded and visible. The
 * constructor subscribes to the control's visibility, Loaded and Unloaded events so that each one
 * recomputes IsEnabled, and it also sets IsEnabled once at construction. The Create overloads
 * accept either an EventHandler or a parameterless Action, which is wrapped in an EventHandler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF
{
	public class VisibleControlTimer : DispatcherTimer
	{
		UserControl _Control;
		public VisibleControlTimer(UserControl control, int msec, EventHandler callback, DispatcherPriority priority = DispatcherPriority.Normal)
			: base(TimeSpan.FromMilliseconds(msec), priority, callback, control.Dispatcher)
		{
			control.IsVisibleChanged += (s, e) => UpdateState();
			control.Loaded += (s, e) => UpdateState();
			control.Unloaded += (s, e) => UpdateState();
			_Control = control;
			UpdateState();
		}

		private void UpdateState()
		{
			IsEnabled = _Control.IsLoaded && _Control.IsVisible;
		}

		public static VisibleControlTimer Create(UserControl control, int msec, EventHandler callback, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			return new VisibleControlTimer(control, msec, callback, priority);
		}
		public static VisibleControlTimer Create(UserControl control, int msec, Action callback, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			return new VisibleControlTimer(control, msec, (s, e) => { callback(); }, priority);
		}
	}
}
