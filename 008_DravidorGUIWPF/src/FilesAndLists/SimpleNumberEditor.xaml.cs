/*
 * Hosts a numeric text editor whose parsing, formatting, stepping and clamping are done by
 * ControllerImpl. Changes to the dependency properties reach the controller through
 * OnPropertyChanged: Value, NumberFormat and MinHexCharacters rewrite the text, ShowUpDownButtons
 * sets button visibility, and MinValue or MaxValue reset the range. Values that the controller
 * parses or steps come back through its ValueChanged event and are written to the Value binding
 * source.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	public partial class SimpleNumberEditor : UserControl, IComponentConnector
	{
		public static readonly DependencyProperty ShowUpDownButtonsProperty = DependencyProperty.Register("ShowUpDownButtons", typeof(bool), typeof(SimpleNumberEditor), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));


		/// <summary>
		/// Two-way by default, so a binding on Value carries the editor's parsed result back to its
		/// source without Mode being set.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(NumberWrapper), typeof(SimpleNumberEditor), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public ControllerImpl Controller { get; }

		public SimpleNumberEditor()
		{
			// The controller is created and subscribed before InitializeComponent because
			// OnPropertyChanged calls into it, and a property set during initialization would
			// otherwise find it null.
			Controller = new ControllerImpl();
			Controller.ValueChanged += Controller_ValueChanged;
			InitializeComponent();
		}

		/// <summary>
		/// Raised when typed text parses or a step is applied; the new wrapper goes through
		/// ParsedBinding.UpdateSource for ValueProperty rather than being assigned to Value.
		/// </summary>
		private void Controller_ValueChanged(object sender, ControllerImpl.ValueChangedEventArgs e)
		{
			ParsedBinding.UpdateSource(this, SimpleNumberEditor.ValueProperty, e.NewValue, ParsedBindingFlags.AllowReverseConversion);
		}

		public bool ShowUpDownButtons
		{
			get
			{
				return (bool)GetValue(ShowUpDownButtonsProperty);
			}
			set
			{
				SetValue(ShowUpDownButtonsProperty, value);
			}
		}

		public NumberWrapper Value
		{
			get
			{
				return (NumberWrapper)GetValue(ValueProperty);
			}
			set
			{
				SetValue(ValueProperty, value);
			}
		}

		/// <summary>
		/// Stored on the controller rather than as a dependency property, so it cannot be bound or
		/// styled; the controller starts it at 1.
		/// </summary>
		public int ClickDelta
		{
			get
			{
				return Controller.ClickDelta;
			}
			set
			{
				Controller.ClickDelta = value;
			}
		}

		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(NumberWrapper), typeof(SimpleNumberEditor), new PropertyMetadata());

		public NumberWrapper MaxValue
		{
			get
			{
				return (NumberWrapper)GetValue(MaxValueProperty);
			}
			set
			{
				SetValue(MaxValueProperty, value);
			}
		}

		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(NumberWrapper), typeof(SimpleNumberEditor), new PropertyMetadata());

		public NumberWrapper MinValue
		{
			get
			{
				return (NumberWrapper)GetValue(MinValueProperty);
			}
			set
			{
				SetValue(MinValueProperty, value);
			}
		}

		public static readonly DependencyProperty NumberFormatProperty = DependencyProperty.Register(nameof(NumberFormat), typeof(SimpleNumberEditorFormat), typeof(SimpleNumberEditor), new PropertyMetadata(SimpleNumberEditorFormat.Decimal));

		public SimpleNumberEditorFormat NumberFormat
		{
			get
			{
				return (SimpleNumberEditorFormat)GetValue(NumberFormatProperty);
			}
			set
			{
				SetValue(NumberFormatProperty, value);
			}
		}


		public static readonly DependencyProperty MinHexCharactersProperty = DependencyProperty.Register(nameof(MinHexCharacters), typeof(int), typeof(SimpleNumberEditor), new PropertyMetadata(0));

		public int MinHexCharacters
		{
			get
			{
				return (int)GetValue(MinHexCharactersProperty);
			}
			set
			{
				SetValue(MinHexCharactersProperty, value);
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// A null Value is skipped because UpdateText throws on null, so the text keeps
			// whatever it last showed.
			if (e.Property == NumberFormatProperty || e.Property == ValueProperty || e.Property == MinHexCharactersProperty)
				if (Value != null)
					Controller.UpdateText(Value, MinHexCharacters, NumberFormat);
			if (e.Property == ShowUpDownButtonsProperty)
			{
				if (e.NewValue is bool b)
					Controller.NumberButtonVisibility = b ? Visibility.Visible : Visibility.Collapsed;
			}
			// Both bounds are passed together whenever either one changes; a null bound leaves
			// that side unclamped when stepping.
			if (e.Property == MaxValueProperty || e.Property == MinValueProperty)
				Controller.SetRange(MinValue, MaxValue);
		}

		private void Up_Click(object sender, RoutedEventArgs e)
		{
			// The controller parses the current text, adds the delta, clamps and reformats in the
			// given format.
			Controller.ApplyDelta(ClickDelta, MinHexCharacters, NumberFormat);
		}

		private void Down_Click(object sender, RoutedEventArgs e)
		{
			Controller.ApplyDelta(-ClickDelta, MinHexCharacters, NumberFormat);
		}
	}
}
