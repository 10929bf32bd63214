using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using Dravidor.GUI.Portable.AttachedProperties;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    /// <summary>
    /// Interaction logic for AdvancedFilterTextBox.xaml
    /// </summary>
    public partial class AdvancedFilterTextBox : UserControl, IAutoStretchingToolBarControl
    {
        public static readonly DependencyProperty TextBoxPaddingProperty =
            DependencyProperty.Register("TextBoxPadding", typeof(Thickness), typeof(AdvancedFilterTextBox), new PropertyMetadata(new Thickness(2, 3, 2, 3)));

        public Thickness TextBoxPadding { get { return (Thickness)GetValue(TextBoxPaddingProperty); } set { SetValue(TextBoxPaddingProperty, value); } }

        readonly DispatcherTimer _FilterTimer;

        public AdvancedFilterTextBox()
        {
            InitializeComponent();
            _FilterTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, FilterTimerTick, Dispatcher);
            IsVisibleChanged += (s, e) => { _FilterTimer.IsEnabled = IsVisible; };
        }

        void FilterTimerTick(object sender, EventArgs e)
        {
            try
            {
                var manager = Controller?.Suggestions;
                if (manager?.SuggestedFilters != null && !string.IsNullOrEmpty(_LastKnownFilter))
                {
                    if (manager.AutoAddTimeout >= 0 && (DateTime.Now - _LastKnownFilterTime).TotalMilliseconds > manager.AutoAddTimeout)
                    {
                        manager.AddSuggestion(_LastKnownFilter, SuggestionAddReason.TimeThreshold);
                        _LastKnownFilter = null;
                    }
                }
            }
            catch
            { }
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
        }

        public Brush HoverFill
        {
            get { return (Brush)GetValue(HoverFillProperty); }
            set { SetValue(HoverFillProperty, value); }
        }

        public Brush HoverBorder
        {
            get { return (Brush)GetValue(HoverBorderProperty); }
            set { SetValue(HoverBorderProperty, value); }
        }

        public static readonly DependencyProperty HoverFillProperty =
            DependencyProperty.Register("HoverFill", typeof(Brush), typeof(AdvancedFilterTextBox), new PropertyMetadata(null));

        public static readonly DependencyProperty HoverBorderProperty =
            DependencyProperty.Register("HoverBorder", typeof(Brush), typeof(AdvancedFilterTextBox), new PropertyMetadata(null));

        public IFilterController Controller { get { return (IFilterController)GetValue(ControllerProperty); } set { SetValue(ControllerProperty, value); } }
        public AutoFocusMode AutoFocusMode { get { return (AutoFocusMode)GetValue(AutoFocusModeProperty); } set { SetValue(AutoFocusModeProperty, value); } }
        public bool ShowHintWhenFocused { get { return (bool)GetValue(ShowHintWhenFocusedProperty); } set { SetValue(ShowHintWhenFocusedProperty, value); } }

        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register("Controller", typeof(IFilterController), typeof(AdvancedFilterTextBox), new PropertyMetadata(null));
        public static readonly DependencyProperty AutoFocusModeProperty = DependencyProperty.Register("AutoFocusMode", typeof(AutoFocusMode), typeof(AdvancedFilterTextBox), new PropertyMetadata(AutoFocusMode.None));
        public static readonly DependencyProperty ShowHintWhenFocusedProperty = DependencyProperty.Register("ShowHintWhenFocused", typeof(bool), typeof(AdvancedFilterTextBox), new PropertyMetadata(false));

        double IAutoStretchingToolBarControl.MinWidth => base.MinWidth;

        public void FocusOnTextBox()
        {
            txtBox.Focus();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (Controller != null)
                Controller.TextFilter = null;
        }

        private void txtBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                {
                    Controller?.OnEnterPressed();
                    var manager = Controller?.Suggestions;
                    if (manager?.SuggestedFilters != null && !string.IsNullOrEmpty(_LastKnownFilter))
                    {
                        manager.AddSuggestion(_LastKnownFilter, SuggestionAddReason.ReturnPressed);
                        _LastKnownFilter = null;
                    }
                }
            }
            catch
            { }
        }

        private void RemoveFilter_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is string value)
            {
                var manager = Controller?.Suggestions;
                if (manager?.SuggestedFilters != null)
                    manager?.RemoveSuggestion(value);
            }
        }

        string _LastKnownFilter;
        DateTime _LastKnownFilterTime;

        private void txtBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _LastKnownFilter = Controller?.TextFilter;
            _LastKnownFilterTime = DateTime.Now;
        }
    }
}
