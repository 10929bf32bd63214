/*
 * Runs a handler periodically on a control's dispatcher, only while the control is loaded.
 * Exceptions from the handler are swallowed, so ticking continues.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF
{
    public class LifetimeBasedTimer
    {
        DispatcherTimer _UpdateTimer;
        readonly Action _TickHandler;

        public LifetimeBasedTimer(UserControl control, int period, Action tickHandler)
        {
            // Without a control, a positive period and a handler, no timer is made and the
            // instance does nothing.
            if (control != null && period > 0 && tickHandler != null)
            {
                _UpdateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(period), DispatcherPriority.Normal, HandleTick, control.Dispatcher);
                _UpdateTimer.IsEnabled = control.IsLoaded;
                // Both events re-read IsLoaded rather than assuming a fixed state.
                control.Loaded += (s, e) => _UpdateTimer.IsEnabled = control.IsLoaded;
                control.Unloaded += (s, e) => _UpdateTimer.IsEnabled = control.IsLoaded;
            }
            _TickHandler = tickHandler;
        }

        void HandleTick(object sender, EventArgs e)
        {
            try
            {
                _TickHandler?.Invoke();
            }
            catch { }
        }

        public static LifetimeBasedTimer Set(UserControl control, int period, Action tickHandler)
        {
            // A negative period passes this check but produces an inert instance.
            if (control == null || period == 0)
                return null;
            return new LifetimeBasedTimer(control, period, tickHandler);
        }
    }
}
