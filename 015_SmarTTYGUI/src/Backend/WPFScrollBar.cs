/*
 * A WPF scroll bar that implements the terminal library's IBufferBoundWinFormsControl, so editor
 * controls can drive it. The library sets the range and viewport through Limits, reads and sets
 * the position, and registers value-changed handlers. OnValueChanged calls those handlers. The
 * style comes from the MainWindowScrollBar resource, Visible maps to Visible or Collapsed, and the
 * mouse wheel moves Value directly.
 */
using VisualTTY;
using System;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Threading;

namespace SmarTTY.GUI.Backend
{
    class WPFScrollBar : System.Windows.Controls.Primitives.ScrollBar, ManagedLibSSH2.Terminal.IBufferBoundWinFormsControl, IDisposable
    {
		public WPFScrollBar()
		{
			this.SetResourceReference(StyleProperty,"MainWindowScrollBar");
        }

        protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            try
            {
				// Integer division turns one wheel notch of +120 into Value minus 3, and -120 into
				// plus 3. The event is marked handled so it does not bubble, and exceptions are
				// ignored.
				Value -= e.Delta / 40;
				e.Handled = true;
            }
            catch
            {
            }
			base.OnMouseWheel(e);
        }

        public bool Visible
		{
			get
			{
				return Visibility == System.Windows.Visibility.Visible;
			}
			set
			{
				Visibility = (value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            }
		}

        int ManagedLibSSH2.Terminal.IBufferBoundWinFormsControl.GetAbsoluteMax()
        {
            return (int)Maximum;
        }

        int ManagedLibSSH2.Terminal.IBufferBoundWinFormsControl.GetActualCurrentValue()
        {
            // Reading Value needs the dispatcher thread, so calls from other threads wait on
            // Dispatcher.Invoke for the value.
            if (System.Threading.Thread.CurrentThread != Dispatcher.Thread)
                return (int)Dispatcher.Invoke(() => Value);
            return (int)Value;
        }

        void ManagedLibSSH2.Terminal.IBufferBoundWinFormsControl.SetCurrentValue(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Both step sizes report zero to the library, whatever SmallChange and LargeChange are set
        /// to.
        /// </summary>
        int ManagedLibSSH2.Terminal.IBufferBoundWinFormsControl.GetSmallChange()
        {
            return 0;
        }

        int ManagedLibSSH2.Terminal.IBufferBoundWinFormsControl.GetLargeChange()
        {
            return 0;
        }

        public ManagedLibSSH2.Terminal.RangeInformation Limits
        {
            // CurrentValue is read back from ViewportSize, the same value the setter writes, so
            // reading after setting returns the same limits.
            get
            {
                return new ManagedLibSSH2.Terminal.RangeInformation()
                {
                    AbsoluteMin = (int)Minimum,
                    AbsoluteMax = (int)Maximum,
                    CurrentValue = (int)ViewportSize
                };
            }
            set
            {
                Maximum = value.AbsoluteMax;
                Minimum = value.AbsoluteMin;
                // The viewport is capped at EffectiveMax and then used as both ViewportSize and
                // LargeChange, so a page click scrolls by exactly one viewport.
                if (value.CurrentValue > value.EffectiveMax)
                    value.CurrentValue = value.EffectiveMax;
                LargeChange = ViewportSize = value.CurrentValue;
            }
        }
        /// <summary>
        /// Handlers added through the interface; they are invoked on each value change after the
        /// base class's own handling.
        /// </summary>
        event EventHandler _ValueChanged = null;

        void ManagedLibSSH2.Terminal.IBufferBoundWinFormsControl.AddValueChangedHandler(EventHandler value)
        {
            this._ValueChanged += value;
        }

        void ManagedLibSSH2.Terminal.IBufferBoundWinFormsControl.RemoveValueChangedHandler(EventHandler value)
        {
            this._ValueChanged -= value;
        }


        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            _ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
        }

        public void Register(ManagedLibSSH2.Terminal.EditorControl readonlyTextBrowser, System.Windows.Forms.DockStyle right)
        {
        }
    }
}
