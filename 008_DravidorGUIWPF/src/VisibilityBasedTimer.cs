/*
 * Runs a handler periodically on a control's dispatcher, only while the control is visible. Unlike
 * the lifetime-based timer, hiding a loaded control pauses it. Handler exceptions are swallowed,
 * so ticking continues.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF
{
    public class VisibilityBasedTimer
    {
        DispatcherTimer _UpdateTimer;
        readonly Action _TickHandler;

        public VisibilityBasedTimer(UserControl control, int period, Action tickHandler)
        {
            if (control != null && period > 0 && tickHandler != null)
            {
                _UpdateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(period), DispatcherPriority.Normal, HandleTick, control.Dispatcher);
                // Starts disabled; it is first enabled by Loaded or a visibility change.
                _UpdateTimer.IsEnabled = false;
                control.Loaded += (s, e) => _UpdateTimer.IsEnabled = control.IsVisible;
                control.IsVisibleChanged += (s, e) => _UpdateTimer.IsEnabled = control.IsVisible;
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

        public static VisibilityBasedTimer Set(UserControl control, int period, Action tickHandler)
        {
            // Returns null only for a missing control or a zero period; other invalid input gives
            // an inert instance.
            if (control == null || period == 0)
                return null;
            return new VisibilityBasedTimer(control, period, tickHandler);
        }
    }
}
