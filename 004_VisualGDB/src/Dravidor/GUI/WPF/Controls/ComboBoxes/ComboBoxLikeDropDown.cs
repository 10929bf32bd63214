/*
 * Acts as a combo-box-like drop-down whose open state lives in IsDropDownOpen. Setting it to true
 * captures the mouse and raises DropDownOpened. Setting it to false releases the capture and
 * raises DropDownClosed. A mouse-down reported by this control itself while it holds capture sets
 * the property back to false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
    public class ComboBoxLikeDropDown : ContentControl, IComboBoxLikeControl
    {
        public event EventHandler DropDownOpened;
        public event EventHandler DropDownClosed;

        public double MaxPopupWidth
        {
            get { return (double)GetValue(MaxPopupWidthProperty); }
            set { SetValue(MaxPopupWidthProperty, value); }
        }

        /// <summary>
        /// NaN is the default, meaning no width limit is set.
        /// </summary>
        public static readonly DependencyProperty MaxPopupWidthProperty = DependencyProperty.Register("MaxPopupWidth", typeof(double), typeof(ComboBoxLikeDropDown), new PropertyMetadata(double.NaN));

        /// <summary>
        /// Always false: this control only shows SelectionBoxContent and never offers a text box.
        /// </summary>
        public bool IsEditable => false;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsDropDownOpenProperty)
            {
                // The type check guards against non-bool values before unboxing.
                if (e.NewValue is bool)
                {
                    if ((bool)e.NewValue)
                    {
                        // SubTree capture keeps clicks inside the content routed normally, while
                        // clicks elsewhere are delivered to this control.
                        Mouse.Capture(this, CaptureMode.SubTree);
                        DropDownOpened?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        // Capture is released only if this control still holds it, so a capture
                        // taken since by another element is not cleared.
                        if (Mouse.Captured == this)
                            Mouse.Capture(null);
                        DropDownClosed?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }
        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        /// <summary>
        /// Binds two-way by default, so a bound view model sees the drop-down close when a click
        /// lands outside it.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(ComboBoxLikeDropDown), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public object SelectionBoxContent
        {
            get { return GetValue(SelectionBoxContentProperty); }
            set { SetValue(SelectionBoxContentProperty, value); }
        }

        public static readonly DependencyProperty SelectionBoxContentProperty =
            DependencyProperty.Register("SelectionBoxContent", typeof(object), typeof(ComboBoxLikeDropDown), new PropertyMetadata(null));

        public bool SelectionBoxContentIsClickable
        {
            get { return (bool)GetValue(SelectionBoxContentIsClickableProperty); }
            set { SetValue(SelectionBoxContentIsClickableProperty, value); }
        }

        public static readonly DependencyProperty SelectionBoxContentIsClickableProperty =
            DependencyProperty.Register("SelectionBoxContentIsClickable", typeof(bool), typeof(ComboBoxLikeDropDown), new PropertyMetadata(false));

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Under SubTree capture, a click outside the control arrives with this control as
            // OriginalSource, while clicks on its content carry the inner element. So only outside
            // clicks close the drop-down.
            if (Mouse.Captured == this && e.OriginalSource == this)
            {
                SetValue(IsDropDownOpenProperty, false);
            }
        }
    }
}
