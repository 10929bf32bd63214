/*
 * Shows the object held in DropDown below this control, if it is a ContextMenu or a Popup, when a
 * toggle button raises Checked into ToggleButton_Checked. It unchecks that button again when the
 * menu or popup closes. The button is stored in _ToggleButton so that one shared close step can
 * reset it, whichever Closed event fires. While the drop-down is open the button ignores hit
 * tests. OnInnerButtonClicked checks on InnerButtonShowsPopup: it either checks the logical parent
 * ToggleButton, which opens the drop-down by the same path, or forwards the click as
 * InnerButtonClicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls.Basic
{
    /// <summary>
    /// Interaction logic for DropDownButton.xaml
    /// </summary>
    public partial class DropDownButton : UserControl
    {
        /// <summary>
        /// These brush properties are registered without metadata, so each reads null until it is
        /// set or styled.
        /// </summary>
        public static readonly DependencyProperty MouseOverForegroundProperty = DependencyProperty.Register(nameof(MouseOverForeground), typeof(Brush), typeof(DropDownButton));
        public static readonly DependencyProperty MouseOverBackgroundProperty = DependencyProperty.Register(nameof(MouseOverBackground), typeof(Brush), typeof(DropDownButton));
        public static readonly DependencyProperty MouseOverBorderProperty = DependencyProperty.Register(nameof(MouseOverBorder), typeof(Brush), typeof(DropDownButton));
        public static readonly DependencyProperty MouseDownBackgroundProperty = DependencyProperty.Register(nameof(MouseDownBackground), typeof(Brush), typeof(DropDownButton));
        /// <summary>
        /// Defaults to false, so inner clicks are forwarded as InnerButtonClicked unless this is
        /// set to true.
        /// </summary>
        public static readonly DependencyProperty InnerButtonShowsPopupProperty = DependencyProperty.Register(nameof(InnerButtonShowsPopup), typeof(bool), typeof(DropDownButton));
        public static readonly DependencyProperty InnerButtonEnabledProperty = DependencyProperty.Register(nameof(InnerButtonEnabled), typeof(bool), typeof(DropDownButton), new PropertyMetadata(true));
        /// <summary>
        /// Accepts any object, but ToggleButton_Checked opens only a ContextMenu or a Popup; for
        /// any other value the button stays checked and nothing is shown.
        /// </summary>
        public static readonly DependencyProperty DropDownProperty = DependencyProperty.Register(nameof(DropDown), typeof(object), typeof(DropDownButton), new PropertyMetadata());

        public DropDownButton()
        {
            InitializeComponent();
        }

        public Brush MouseOverBackground
        {
            get => (Brush)GetValue(MouseOverBackgroundProperty);
            set => SetValue(MouseOverBackgroundProperty, value);
        }

        public Brush MouseOverForeground
        {
            get => (Brush)GetValue(MouseOverForegroundProperty);
            set => SetValue(MouseOverForegroundProperty, value);
        }

        public Brush MouseOverBorder
        {
            get => (Brush)GetValue(MouseOverBorderProperty);
            set => SetValue(MouseOverBorderProperty, value);
        }

        public Brush MouseDownBackground
        {
            get => (Brush)GetValue(MouseDownBackgroundProperty);
            set => SetValue(MouseDownBackgroundProperty, value);
        }

        public object DropDown
        {
            get => GetValue(DropDownProperty);
            set => SetValue(DropDownProperty, value);
        }

        /// <summary>
        /// The toggle button that last raised Checked. It stays null until the first Checked, so a
        /// close before that changes nothing.
        /// </summary>
        ToggleButton _ToggleButton;

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            _ToggleButton = sender as ToggleButton;
            if (DropDown is ContextMenu)
            {
                var menu = DropDown as ContextMenu;
                menu.PlacementTarget = this;
                menu.Placement = PlacementMode.Bottom;
                // Removing the handler before adding it keeps a single subscription, so reopening
                // the menu many times still runs the close step once per close.
                menu.Closed -= DropDown_Closed;
                menu.Closed += DropDown_Closed;
                // Turns off hit testing so that clicks on the button don't reach it while the menu
                // is open; OnDropDownClosed turns it back on.
                _ToggleButton.IsHitTestVisible = false;
                menu.IsOpen = true;
            }
            else if (DropDown is Popup)
            {
                var popup = DropDown as Popup;
                popup.PlacementTarget = this;
                popup.Placement = PlacementMode.Bottom;
                // Popup.Closed is a plain EventHandler, while ContextMenu.Closed is a routed
                // event, so a separate handler with the matching signature is needed.
                popup.Closed -= DropDownPopup_Closed;
                popup.Closed += DropDownPopup_Closed;
                _ToggleButton.IsHitTestVisible = false;
                popup.IsOpen = true;
            }
        }

        private void DropDownPopup_Closed(object sender, System.EventArgs e)
        {
            OnDropDownClosed();
        }

        private void DropDown_Closed(object sender, RoutedEventArgs e)
        {
            OnDropDownClosed();
        }

        private void OnDropDownClosed()
        {
            // Reads the field once so the null check and both writes act on the same button.
            var localCopy = _ToggleButton;
            if (localCopy == null)
                return;
            // Unchecking returns the button to its resting state, so the next Checked reopens the
            // drop-down.
            localCopy.IsChecked = false;
            localCopy.IsHitTestVisible = true;
        }

        public event RoutedEventHandler InnerButtonClicked;

        public bool InnerButtonShowsPopup { get => (bool)GetValue(InnerButtonShowsPopupProperty); set => SetValue(InnerButtonShowsPopupProperty, value); }

        public bool InnerButtonEnabled { get => (bool)GetValue(InnerButtonEnabledProperty); set => SetValue(InnerButtonEnabledProperty, value); }

        private void OnInnerButtonClicked(object sender, RoutedEventArgs e)
        {
            if (InnerButtonShowsPopup)
            {
                // Checking the enclosing ToggleButton raises its Checked event, which takes the
                // same route as a click on the toggle button itself.
                var parentButton = WPFTools.FindLogicalParent<ToggleButton>(sender as FrameworkElement);
                // If no ToggleButton ancestor is found, the click is dropped and not forwarded as
                // InnerButtonClicked.
                if (parentButton != null)
                {
                    parentButton.IsChecked = true;
                    return;
                }
            }
            else
                InnerButtonClicked?.Invoke(this, e);
        }
    }
}
