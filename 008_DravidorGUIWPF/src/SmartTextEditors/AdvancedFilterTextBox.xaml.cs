/*
 * Provides a filter text box that passes Enter presses and clear clicks to a bound
 * IFilterController. It also turns typed filter text into an entry in that controller's suggestion
 * list. Each text change records the controller's current TextFilter and a timestamp. The text is
 * then added either at once on Enter, or by a one-second DispatcherTimer once it has stayed
 * unchanged past the suggestion manager's AutoAddTimeout. The timer runs only while the control is
 * visible. After an add, the remembered text is set to null so the same text is not added twice.
 * AutoStretchingToolBarPanel widens its first IAutoStretchingToolBarControl child to fill whatever
 * toolbar width its siblings leave over.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Reflection;
using Dravidor.GUI.Portable.AttachedProperties;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    [Obfuscation(Exclude = true)]
    public partial class AdvancedFilterTextBox : UserControl, IAutoStretchingToolBarControl
    {
        public static readonly DependencyProperty TextBoxPaddingProperty = DependencyProperty.Register("TextBoxPadding", typeof(Thickness), typeof(AdvancedFilterTextBox), new PropertyMetadata(new Thickness(2, 3, 2, 3)));
        public Thickness TextBoxPadding
        {
            get { return (Thickness)GetValue(TextBoxPaddingProperty); }
            set { SetValue(TextBoxPaddingProperty, value); }
        }
        public AdvancedFilterTextBox()
        {
            InitializeComponent();
            // Ticks once per second on this control's dispatcher, so FilterTimerTick runs on the
            // UI thread and the timeout check has roughly one-second granularity.
            _FilterTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, FilterTimerTick, Dispatcher);

			IsVisibleChanged += (s, e) =>
			{
				// Stops polling while hidden and resumes when shown again; a filter pending while
				// hidden is only added after the control becomes visible.
				_FilterTimer.IsEnabled = IsVisible;
			};
		}

        readonly DispatcherTimer _FilterTimer;
        /// <summary>
        /// Filter text waiting to be added as a suggestion; null or empty means nothing is pending.
        /// </summary>
        string _LastKnownFilter;
        DateTime _LastKnownFilterTime;

        private void FilterTimerTick(object sender, EventArgs e)
        {
            try
            {
                var sugestionManager = Controller?.Suggestions;
                if (sugestionManager != null && sugestionManager.SuggestedFilters != null)
                    if (!string.IsNullOrEmpty(_LastKnownFilter))
                        if (sugestionManager.AutoAddTimeout >= 0 && (DateTime.Now - _LastKnownFilterTime).TotalMilliseconds > sugestionManager.AutoAddTimeout)
                        {
                            sugestionManager.AddSuggestion(_LastKnownFilter, SuggestionAddReason.TimeThreshold);
                            // Clearing stops the next tick from adding the same text again.
                            _LastKnownFilter = null;
                        }

            }
            catch
            {
            }
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
        }

		public static readonly DependencyProperty HoverFillProperty = DependencyProperty.Register("HoverFill", typeof(Brush), typeof(AdvancedFilterTextBox), new PropertyMetadata(null));
        public Brush HoverFill
        {
            get { return (Brush)GetValue(HoverFillProperty); }
            set { SetValue(HoverFillProperty, value); }
        }

		public static readonly DependencyProperty HoverBorderProperty = DependencyProperty.Register("HoverBorder", typeof(Brush), typeof(AdvancedFilterTextBox), new PropertyMetadata(null));
        public Brush HoverBorder
        {
            get { return (Brush)GetValue(HoverBorderProperty); }
            set { SetValue(HoverBorderProperty, value); }
        }

		public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register("Controller", typeof(IFilterController), typeof(AdvancedFilterTextBox), new PropertyMetadata(null));
        public IFilterController Controller
        {
            get { return (IFilterController)GetValue(ControllerProperty); }
            set { SetValue(ControllerProperty, value); }
        }

		public static readonly DependencyProperty AutoFocusModeProperty = DependencyProperty.Register("AutoFocusMode", typeof(AutoFocusMode), typeof(AdvancedFilterTextBox), new PropertyMetadata(AutoFocusMode.None));
        public AutoFocusMode AutoFocusMode
        {
            get { return (AutoFocusMode)GetValue(AutoFocusModeProperty); }
            set { SetValue(AutoFocusModeProperty, value); }
        }

		public static readonly DependencyProperty ShowHintWhenFocusedProperty = DependencyProperty.Register("ShowHintWhenFocused", typeof(bool), typeof(AdvancedFilterTextBox), new PropertyMetadata(false));
        public bool ShowHintWhenFocused
        {
            get { return (bool)GetValue(ShowHintWhenFocusedProperty); }
            set { SetValue(ShowHintWhenFocusedProperty, value); }
        }

        public void FocusOnTextBox()
        {
            txtBox.Focus();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            var controller = this.Controller;
            if (controller != null)
                controller.TextFilter = null;
        }

        private void txtBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    // The controller is notified before the pending text is added, and even when
                    // there is no suggestion manager.
                    Controller?.OnEnterPressed();

                    var sugestionManager = Controller?.Suggestions;
                    if (sugestionManager != null && sugestionManager.SuggestedFilters != null)
                        if (!string.IsNullOrEmpty(_LastKnownFilter))
                        {
                            // Enter adds the pending text at once, ignoring AutoAddTimeout;
                            // clearing it stops the timer from adding it a second time.
                            sugestionManager.AddSuggestion(_LastKnownFilter, SuggestionAddReason.ReturnPressed);
                            _LastKnownFilter = null;
                        }
                }
            }
            catch
            {
            }
        }

        private void RemoveFilter_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the suggestion string to remove; any non-string
            // DataContext is ignored.
            var filter = (sender as FrameworkElement)?.DataContext as string;
            if (filter != null)
            {
                var sugestionManager = Controller?.Suggestions;
                if (sugestionManager != null && sugestionManager.SuggestedFilters != null)
                    sugestionManager.RemoveSuggestion(filter);
            }
        }

        private void txtBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reads the controller's TextFilter rather than txtBox.Text, so with no controller the
            // pending filter becomes null and nothing is ever added.
            _LastKnownFilter = Controller?.TextFilter;
            _LastKnownFilterTime = DateTime.Now;
        }

        /// <summary>
        /// Exposes the control's own MinWidth to the toolbar panel through the interface.
        /// </summary>
        double IAutoStretchingToolBarControl.MinWidth => MinWidth;
    }

    [Obfuscation(Exclude = true)]
    public class AutoStretchingToolBarPanel : ToolBarPanel
    {
        /// <summary>
        /// Measures twice. The first pass sets the stretching child to its minimum width to learn
        /// how much space the other children need. The second pass widens that child to take the
        /// remainder.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            UIElementCollection collection;

            // On runtime major version 4 or later the public InternalChildren is used; earlier
            // runtimes read a non-public ToolBarPanel property through reflection.
            if (Environment.Version.Major >= 4)
                collection = InternalChildren;
            else
                collection = (UIElementCollection)typeof(ToolBarPanel).GetProperty("UIElementCollection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this, new object[0]);

            // Only the first matching child stretches; with none, the panel measures like a plain
            // ToolBarPanel.
            var stretchingChild = collection.OfType<IAutoStretchingToolBarControl>().FirstOrDefault();
            if (stretchingChild == null)
                return base.MeasureOverride(constraint);

            stretchingChild.Width = Math.Max(stretchingChild.MinWidth, 0);

            Size baseSizeToFill = base.MeasureOverride(constraint);
            double remainingWidth = (constraint.Width - baseSizeToFill.Width);
            // Example: constraint 500, first measure 380 with MinWidth 60, so remaining is 120 and
            // the width becomes (int)(60 + 120 - 2) = 178. The 2-unit margin is held back, and
            // with 2 or less remaining the child keeps MinWidth.
            if (remainingWidth > 2)
                stretchingChild.Width = Math.Max((int)(stretchingChild.MinWidth + remainingWidth - 2), 0);
            // Measured again so the returned size reflects the child's new width.
            return base.MeasureOverride(constraint);
        }
    }
}
