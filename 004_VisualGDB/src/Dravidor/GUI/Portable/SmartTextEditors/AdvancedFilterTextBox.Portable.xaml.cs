/*
 * A filter text box control that keeps the last text the user typed and saves it into the
 * controller's suggestion list in two cases: when Return is pressed, or when a timer callback
 * finds that the text has not changed for longer than the suggestion manager's AutoAddTimeout.
 * Either path clears the stored text, so the same entry is not added twice. The nested
 * ComputedPropertyCollection follows the Controller property and that controller's Suggestions
 * object, so bindings can show the combo box only while suggestions exist.
 * FilterHintVisibilityConverter decides from bound values whether the hint is visible.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Filters;
using IAutoStretchingToolBarControl = Dravidor.GUI.WPF.SmartTextEditors.IAutoStretchingToolBarControl;
using Dravidor.GUI.Portable.Tools;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	/// <summary>
	/// Interaction logic for AdvancedFilterTextBox.xaml
	/// </summary>
	public partial class AdvancedFilterTextBox : UserControl, IAutoStretchingToolBarControl
	{
		public static readonly StyledProperty<Thickness> TextBoxPaddingProperty = PortablePropertyFactory<Thickness>.Register<AdvancedFilterTextBox>(nameof(TextBoxPadding), new Thickness(2, 3, 2, 3), PortablePropertyFlags.None);
		public Thickness TextBoxPadding
		{
			get => TextBoxPaddingProperty.GetValue(this);
			set => TextBoxPaddingProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<Brush> HoverFillProperty = PortablePropertyFactory<Brush>.Register<AdvancedFilterTextBox>(nameof(HoverFill), null, PortablePropertyFlags.None);
		public Brush HoverFill
		{
			get => HoverFillProperty.GetValue(this);
			set => HoverFillProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<Brush> HoverBorderProperty = PortablePropertyFactory<Brush>.Register<AdvancedFilterTextBox>(nameof(HoverBorder), null, PortablePropertyFlags.None);
		public Brush HoverBorder
		{
			get => HoverBorderProperty.GetValue(this);
			set => HoverBorderProperty.SetValue(this, value);
		}



		public static readonly StyledProperty<IFilterController> ControllerProperty = PortablePropertyFactory<IFilterController>.Register<AdvancedFilterTextBox>(nameof(Controller), null, PortablePropertyFlags.None);
		public IFilterController Controller
		{
			get => ControllerProperty.GetValue(this);
			set => ControllerProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<AutoFocusMode> AutoFocusModeProperty = PortablePropertyFactory<AutoFocusMode>.Register<AdvancedFilterTextBox>(nameof(AutoFocusMode), AutoFocusMode.None, PortablePropertyFlags.None);
		public AutoFocusMode AutoFocusMode
		{
			get => AutoFocusModeProperty.GetValue(this);
			set => AutoFocusModeProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<bool> ShowHintWhenFocusedProperty = PortablePropertyFactory<bool>.Register<AdvancedFilterTextBox>(nameof(ShowHintWhenFocused), false, PortablePropertyFlags.None);
		public bool ShowHintWhenFocused
		{
			get => ShowHintWhenFocusedProperty.GetValue(this);
			set => ShowHintWhenFocusedProperty.SetValue(this, value);
		}

		private readonly VisibilityBasedTimer _FilterTimer;
		/// <summary>
		/// Holds derived state for bindings: ShowComboBox is true while the current controller has
		/// a non-null Suggestions object. It is re-raised whenever that object is replaced or
		/// reports any property change.
		/// </summary>
		public class ComputedPropertyCollection : ObservableBase
		{
			public bool ShowComboBox => _EffectiveSuggestions != null;
			IFilterController _EffectiveController;
			IFilterSuggestionManager _EffectiveSuggestions;
			/// <summary>
			/// Receives every dependency property change of the owning control, but acts only on
			/// Controller. A value that is not an IFilterController becomes null, which detaches
			/// both handlers.
			/// </summary>
			internal void ProcessPropertyChange(DependencyPropertyChangedEventArgs e)
			{
				if (ControllerProperty.MatchesProperty(e.Property))
					SetEffectiveController(e.NewValue as IFilterController);
			}

			/// <summary>
			/// The old controller is unsubscribed before the field is replaced, so it cannot call
			/// back into this collection afterwards. Suggestions are switched before the new
			/// subscription is made.
			/// </summary>
			private void SetEffectiveController(IFilterController newValue)
			{
				if (_EffectiveController == newValue)
					return;

				if (_EffectiveController != null)
					_EffectiveController.PropertyChanged -= _EffectiveController_PropertyChanged;

				_EffectiveController = newValue;
				SetEffectiveSuggestions(newValue?.Suggestions);

				if (_EffectiveController != null)
					_EffectiveController.PropertyChanged += _EffectiveController_PropertyChanged;
			}

			/// <summary>
			/// Same detach, replace, attach order as for the controller. The equality check means
			/// reassigning the same manager, or null over null, raises no notification.
			/// </summary>
			private void SetEffectiveSuggestions(IFilterSuggestionManager newValue)
			{
				if (_EffectiveSuggestions == newValue)
					return;

				if (_EffectiveSuggestions != null)
					_EffectiveSuggestions.PropertyChanged -= _EffectiveSuggestions_PropertyChanged;

				_EffectiveSuggestions = newValue;
				OnPropertyChanged(nameof(ShowComboBox));

				if (_EffectiveSuggestions != null)
					_EffectiveSuggestions.PropertyChanged += _EffectiveSuggestions_PropertyChanged;
			}

			private void _EffectiveController_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(IFilterController.Suggestions))
					SetEffectiveSuggestions(_EffectiveController?.Suggestions);
			}

			/// <summary>
			/// ShowComboBox depends only on whether the manager is null, yet any property change on
			/// the manager re-raises it.
			/// </summary>
			private void _EffectiveSuggestions_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				OnPropertyChanged(nameof(ShowComboBox));
			}
		}

		public ComputedPropertyCollection ComputedProperties { get; } = new ComputedPropertyCollection();

		public AdvancedFilterTextBox()
		{
			InitializeComponent();
			// One preview key handler serves both the text box and the combo box, so Return is
			// handled from either.
			_FilterTimer = new VisibilityBasedTimer(this, 1000, FilterTimerTick);
			txtBox.AddPreviewKeyDown(txtBox_PreviewKeyDown);
			comboBox.AddPreviewKeyDown(txtBox_PreviewKeyDown);
		}

		/// <summary>
		/// Exceptions from the suggestion manager are swallowed, so a failing tick does nothing.
		/// </summary>
		private void FilterTimerTick()
		{
			try
			{
				var suggestions = Controller?.Suggestions;
				if (suggestions != null && suggestions.SuggestedFilters != null && !string.IsNullOrEmpty(_LastKnownFilter))
				{
					// A negative AutoAddTimeout turns off timed adding. Example: with a timeout of
					// 3000 and the last edit 3500 ms ago, the text is added with TimeThreshold and
					// cleared; at 2500 ms, later ticks keep checking until the threshold passes or
					// the text changes.
					if (suggestions.AutoAddTimeout >= 0 && (DateTime.Now - _LastKnownFilterTime).TotalMilliseconds > suggestions.AutoAddTimeout)
					{
						suggestions.AddSuggestion(_LastKnownFilter, SuggestionAddReason.TimeThreshold);
						_LastKnownFilter = null;
					}
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Forwards every property change so the computed collection can react to Controller
		/// changes.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			ComputedProperties?.ProcessPropertyChange(e);
		}

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
		}

		double IAutoStretchingToolBarControl.MinWidth => MinWidth;

		public void FocusOnTextBox()
		{
			txtBox.Focus();
		}

		/// <summary>
		/// Clearing only sets the controller's TextFilter to null; without a controller the click
		/// does nothing.
		/// </summary>
		private void Clear_Click(object sender, RoutedEventArgs e)
		{
			var controller = Controller;
			if(controller!=null)
				controller.TextFilter = null;
		}

		/// <summary>
		/// The controller's TextFilter captured at the last text change, and when it was captured.
		/// It is null after being added as a suggestion.
		/// </summary>
		string _LastKnownFilter;
		DateTime _LastKnownFilterTime;

		private void txtBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Return)
				{
					// OnEnterPressed runs before the text is saved as a suggestion, and it runs
					// even when no suggestion manager exists.
					Controller?.OnEnterPressed();

					var suggestions = Controller?.Suggestions;
					// As on the timer path, the text is cleared so a later tick does not add it again.
					if (suggestions != null && suggestions.SuggestedFilters != null && !string.IsNullOrEmpty(_LastKnownFilter))
					{
						suggestions.AddSuggestion(_LastKnownFilter, SuggestionAddReason.ReturnPressed);
						_LastKnownFilter = null;
					}
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// The filter to remove comes from the DataContext of the element that raised the click; if
		/// that is not a string, nothing is removed.
		/// </summary>
		private void RemoveFilter_Click(object sender, RoutedEventArgs e)
		{
			string filter = (sender as FrameworkElement)?.DataContext as string;
			if (filter != null)
			{
				var suggestions = Controller?.Suggestions;
				if (suggestions != null && suggestions.SuggestedFilters != null)
					suggestions.RemoveSuggestion(filter);
			}
		}

		private void txtBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Stores the controller's TextFilter rather than the box's own text. Each change
			// resets the time, which restarts the AutoAddTimeout window.
			_LastKnownFilter = Controller?.TextFilter;
			_LastKnownFilterTime = DateTime.Now;
		}
	}

	/// <summary>
	/// Expects exactly four bound values: filter text, two flags, and the show-when-focused
	/// setting. Any other count hides the hint, and a value that is not a bool counts as false.
	/// Example: empty filter, first flag true, showWhenFocused false gives Collapsed; with
	/// showWhenFocused true it gives Visible.
	/// </summary>
	public class FilterHintVisibilityConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (values.Count() != 4)
				return Visibility.Collapsed;
			var filter = values[0] as string;
			var singleLine = values[1] is bool && (bool)values[1];
			var multiLine = values[2] is bool && (bool)values[2];
			var showWhenFocused = values[3] is bool && (bool)values[3];

			bool showHint = true;
			if (!string.IsNullOrEmpty(filter))
				showHint = false;

			if (singleLine && !showWhenFocused)
				showHint = false;

			if (multiLine && !showWhenFocused)
				showHint = false;

			return showHint ? Visibility.Visible : Visibility.Collapsed;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
