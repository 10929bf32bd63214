/*
 * A content control split into a primary part and a drop-down arrow part, where the boundary is a
 * Shape captured when it loads. Mouse down marks the control pressed. Mouse up, if the control is
 * still pressed, decides which side was hit and runs HandleClick, which raises Click for the
 * primary side and then toggles IsChecked or opens the drop-down. The drop-down presenter is built
 * from DropDown each time: an option list is wrapped in a SplitButtonOptionListBox, a ContextMenu
 * is shown as-is, and any other UIElement goes into a new Popup. IsDropDownOpen is kept in step
 * both ways, and _ProcessingDropDownEvent keeps the control's own assignments from re-entering the
 * open and close logic.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;
using System;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public partial class SplitButton : ContentControl
    {
        /// <summary>
        /// The splitter stays null until Splitter_Loaded runs, and until then every click counts as
        /// a primary click.
        /// </summary>
        Shape _Splitter;
        public static readonly StyledProperty<bool> IsCheckedProperty = PortablePropertyFactory<bool>.Register<SplitButton>(nameof(IsChecked), flags: PortablePropertyFlags.IsTwoWay);
        public bool IsChecked { get => IsCheckedProperty.GetValue(this); set => IsCheckedProperty.SetValue(this, value); }

        public static readonly StyledProperty<bool> IsPressedProperty = PortablePropertyFactory<bool>.Register<SplitButton>(nameof(IsPressed));
        public bool IsPressed { get => IsPressedProperty.GetValue(this); set => IsPressedProperty.SetValue(this, value); }

        public static readonly StyledProperty<object> DropDownProperty = PortablePropertyFactory<object>.Register<SplitButton>(nameof(DropDown));
        public object DropDown { get => DropDownProperty.GetValue(this); set => DropDownProperty.SetValue(this, value); }

        public static readonly StyledProperty<bool> IsDropDownOpenProperty = PortablePropertyFactory<bool>.Register<SplitButton>(nameof(IsDropDownOpen), flags: PortablePropertyFlags.IsTwoWay);
        public bool IsDropDownOpen { get => IsDropDownOpenProperty.GetValue(this); set => IsDropDownOpenProperty.SetValue(this, value); }

        public static readonly StyledProperty<DataTemplate> SingleOptionTemplateProperty = PortablePropertyFactory<DataTemplate>.Register<SplitButton>(nameof(SingleOptionTemplate));
        public DataTemplate SingleOptionTemplate { get => SingleOptionTemplateProperty.GetValue(this); set => SingleOptionTemplateProperty.SetValue(this, value); }

        public static readonly StyledProperty<bool> AlwaysShowBorderProperty = PortablePropertyFactory<bool>.Register<SplitButton>(nameof(AlwaysShowBorder));
        public bool AlwaysShowBorder { get => AlwaysShowBorderProperty.GetValue(this); set => AlwaysShowBorderProperty.SetValue(this, value); }

        public static readonly StyledProperty<double> ButtonPartOpacityProperty = PortablePropertyFactory<double>.Register<SplitButton>(nameof(ButtonPartOpacity), 1);
        public double ButtonPartOpacity { get => ButtonPartOpacityProperty.GetValue(this); set => ButtonPartOpacityProperty.SetValue(this, value); }

        /// <summary>
        /// This has no initializer, so it holds the enum's zero value until it is set.
        /// </summary>
        public SplitButtonAction PrimaryClickAction { get; set; }
        public SplitButtonAction DropDownClickAction { get; set; } = SplitButtonAction.ShowPopup;

        public SplitButton()
        {
            InitializeComponent();
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Pressed is set on mouse down so that the mouse-up handler acts only when the press
            // started on this control.
            IsPressed = true;
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsPressed)
            {
                IsPressed = false;
                // X is measured in the splitter's coordinates, so points right of its left edge
                // count as the arrow. Example: with the splitter at x=80, a release at x=100 gives
                // X=20 and counts as the arrow, while a release at x=40 gives X=-40 and counts as
                // the primary part.
                HandleClick(_Splitter != null && e.GetPosition(_Splitter).X > 0);
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // The counter is non-zero while ShowDropDown or OnDropDownClosed assign IsDropDownOpen
            // themselves. As a result, only outside assignments open or close the drop-down here.
            if (IsDropDownOpenProperty.MatchesProperty(e.Property) && _ProcessingDropDownEvent == 0)
            {
                if (e.NewValue is bool newValue)
                {
                    if (newValue)
                        ShowDropDown();
                    else
                        CloseDropDown();
                }
            }
        }

        /// <summary>
        /// The action is chosen by which side was hit, and it is read back after Click is raised.
        /// Because Action is settable, a Click handler can replace it.
        /// </summary>
        void HandleClick(bool clickedOnDropDownArrow)
        {
            var args = new SplitButtonClickedEventArgs(clickedOnDropDownArrow, clickedOnDropDownArrow ? DropDownClickAction : PrimaryClickAction);
            if (!args.ClickedOnDropDownArrow)
                Click?.Invoke(this, args);

            // ToggleChecked flips IsChecked and ShowPopup opens the drop-down; any other action
            // does nothing further.
            if (args.Action == SplitButtonAction.ToggleChecked)
                IsChecked = !IsChecked;
            else if (args.Action == SplitButtonAction.ShowPopup)
                ShowDropDown();
        }

        void CloseDropDown()
        {
            // Only the last recorded presenter is closed, and nothing happens if there is none or
            // it is already closed.
            if (_LastKnownPopup is Popup popup && popup.IsOpen)
                popup.IsOpen = false;
            else if (_LastKnownPopup is ContextMenu menu && menu.IsOpen)
                menu.IsOpen = false;
        }

        /// <summary>
        /// This affects only the direct-popup path, where it zeroes the padding of the wrapping
        /// Border.
        /// </summary>
        public bool TrimPopupPadding { get; set; }

        void ShowDropDown()
        {
            // Any earlier presenter is closed first, so that a new opening does not stack on a
            // previous one.
            CloseDropDown();
            try
            {
                // The increment makes the IsDropDownOpen = true assignments below skip the
                // drop-down logic in OnPropertyChanged.
                _ProcessingDropDownEvent++;
                var list = DropDown;
                bool directPopup = false;
                // An option list gets a new list box on every opening, which becomes the popup
                // child directly. Anything else is marked direct and, unless it is a ContextMenu,
                // is wrapped in a Border and a ContentControl.
                if (list is SplitButtonOptionList optionList)
                    list = new SplitButtonOptionListBox(this, optionList);
                else
                    directPopup = true;

                // A ContextMenu instance is reused across openings and placed below this button.
                if (list is ContextMenu cm)
                {
                    cm.PlacementTarget = this;
                    cm.Placement = PlacementMode.Bottom;
                    // The handler starts as null so that the lambda can unsubscribe itself.
                    // Without this, reopening the same menu would add handlers and call
                    // OnDropDownClosed several times per close.
                    RoutedEventHandler onClosed = null;
                    onClosed = (s, e) =>
                    {
                        cm.Closed -= onClosed;
                        // The reference is cleared only if it still points to this menu, so a late
                        // close of an older presenter does not forget a newer one.
                        if (_LastKnownPopup == cm)
                            _LastKnownPopup = null;
                        OnDropDownClosed();
                    };
                    cm.Closed += onClosed;
                    DropDownOpening?.Invoke(this, new DropDownOpeningEventArgs(cm));
                    IsDropDownOpen = true;
                    cm.IsOpen = true;
                    _LastKnownPopup = cm;
                }
                else if (list is UIElement element)
                {
                    Popup mainPopup;
                    if (directPopup)
                    {
                        mainPopup = new Popup() { Child = new Border() { Child = new ContentControl() { Content = element } } };
                        if (TrimPopupPadding)
                            ((Border)mainPopup.Child).Padding = new Thickness(0, 0, 0, 0);
                    }
                    else
                        mainPopup = new Popup() { Child = element };

                    mainPopup.PlacementTarget = this;
                    // StaysOpen is false, so the popup closes on a click outside it, and that
                    // close reaches OnDropDownClosed through the Closed handler.
                    mainPopup.StaysOpen = false;
                    mainPopup.PopupAnimation = PopupAnimation.Slide;
                    mainPopup.Closed += (s, e) =>
                    {
                        if (_LastKnownPopup == mainPopup)
                            _LastKnownPopup = null;
                        // The child is detached from this popup, which is created anew for each
                        // opening and is not reused.
                        mainPopup.Child = null;
                        OnDropDownClosed();
                    };
                    // DropDownOpening passes subscribers the Popup before it opens.
                    DropDownOpening?.Invoke(this, new DropDownOpeningEventArgs(mainPopup));
                    IsDropDownOpen = true;
                    mainPopup.IsOpen = true;
                    _LastKnownPopup = mainPopup;
                }
            }
            finally
            {
                _ProcessingDropDownEvent--;
            }
        }

        /// <summary>
        /// This is a count rather than a flag, so nested guarded sections do not clear each other's
        /// guard.
        /// </summary>
        int _ProcessingDropDownEvent;
        /// <summary>
        /// This holds the ContextMenu or Popup currently shown, and the presenter's own Closed
        /// handler sets it back to null.
        /// </summary>
        object _LastKnownPopup;
        /// <summary>
        /// IsDropDownOpen is set to false under the guard, so OnPropertyChanged does not call
        /// CloseDropDown again for a presenter that has already closed.
        /// </summary>
        private void OnDropDownClosed()
        {
            try
            {
                _ProcessingDropDownEvent++;
                IsDropDownOpen = false;
                DropDownClosed?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                _ProcessingDropDownEvent--;
            }

        }
        public event EventHandler<SplitButtonClickedEventArgs> Click;
        public event EventHandler<DropDownOpeningEventArgs> DropDownOpening;
        public event EventHandler DropDownClosed;

        /// <summary>
        /// A sender that is not a Shape leaves the splitter null, and all clicks then count as
        /// primary.
        /// </summary>
        private void Splitter_Loaded(object sender, RoutedEventArgs e)
        {
            _Splitter = sender as Shape;
        }

        /// <summary>
        /// The counter is zero here, so clearing IsDropDownOpen goes through OnPropertyChanged to
        /// CloseDropDown before the option's Click is raised.
        /// </summary>
        internal void HandleOptionClick(SplitButtonOption option)
        {
            IsDropDownOpen = false;
            option.RaiseClickEvent();
        }
    }

    public class SplitButtonClickedEventArgs : EventArgs
    {
        public readonly bool ClickedOnDropDownArrow;
        /// <summary>
        /// This is settable so that Click handlers can change what HandleClick does after the
        /// event.
        /// </summary>
        public SplitButtonAction Action { get; set; }
        public SplitButtonClickedEventArgs(bool clickedOnDropDownArrow, SplitButtonAction splitButtonAction)
        {
            ClickedOnDropDownArrow = clickedOnDropDownArrow;
            Action = splitButtonAction;
        }

    }

    public class DropDownOpeningEventArgs : EventArgs
    {
        /// <summary>
        /// The presenter is the ContextMenu or the Popup about to be opened.
        /// </summary>
        public readonly object Presenter;

        public DropDownOpeningEventArgs(object presenter)
        {
            this.Presenter = presenter;
        }
    }
}
