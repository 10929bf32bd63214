/*
 * Edits a bound value of any type as text and shows conversion failures as an error message
 * instead of throwing. The nested controller holds the displayed text, the error text and the edit
 * mode, and raises change notifications for each. When the controller's Text changes, it is
 * converted to the type of the property bound to Value and stored through that binding. When Value
 * or Converter changes, the value is converted to a string for the controller. The
 * _UpdateInProgress counter keeps each direction from triggering the other.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for TextFieldWithError.xaml
	/// </summary>
	public partial class TextFieldWithError : UserControl
	{
		public TextFieldWithError()
		{
			// Created before InitializeComponent because OnPropertyChanged dereferences Controller
			// whenever Value or IsEditable is set while the XAML loads.
			Controller = new ControllerImpl();
			Controller.PropertyChanged += Controller_PropertyChanged;
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : INotifyPropertyChanged
		{
			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			string _Text;
			public string Text
			{
				get => _Text;
				set
				{
					_Text = value;
					OnPropertyChanged(nameof(Text));
				}
			}

			string _ErrorText;
			public string ErrorText
			{
				get => _ErrorText;
				set
				{
					// Unchanged error text raises no notification, so clearing an already empty
					// error after each successful conversion stays silent.
					if (value == _ErrorText)
						return;
					_ErrorText = value;
					OnPropertyChanged(nameof(ErrorText));
				}
			}

			/// <summary>
			/// EditorVisibility and ViewerVisibility are complements derived from IsEditable, whose
			/// setter raises their notifications; Hidden keeps the unused part's layout space.
			/// </summary>
			public Visibility EditorVisibility
			{
				get
				{
					if (!IsEditable)
						return Visibility.Hidden;
					return Visibility.Visible;
				}
			}

			public Visibility ViewerVisibility
			{
				get
				{
					if (!IsEditable)
						return Visibility.Visible;
					return Visibility.Hidden;
				}
			}

			bool _IsEditable = true;
			public bool IsEditable
			{
				get => _IsEditable;
				set
				{
					_IsEditable = value;
					OnPropertyChanged(nameof(IsEditable));
					OnPropertyChanged(nameof(EditorVisibility));
					OnPropertyChanged(nameof(ViewerVisibility));
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;
		}

		public object Value
		{
			get { return GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register("Value", typeof(object), typeof(TextFieldWithError),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


		/// <summary>
		/// Defaults to true, matching the controller's own default; changes are copied into the
		/// controller in OnPropertyChanged.
		/// </summary>
		public static readonly DependencyProperty IsEditableProperty =
			DependencyProperty.Register("IsEditable", typeof(bool), typeof(TextFieldWithError), new PropertyMetadata(true));

		public bool IsEditable
		{
			get { return (bool) GetValue(IsEditableProperty); }
			set { SetValue(IsEditableProperty, value); }
		}

		public static readonly DependencyProperty ConverterProperty =
			DependencyProperty.Register("Converter", typeof(IValueConverter), typeof(TextFieldWithError), new PropertyMetadata(null));

		public IValueConverter Converter
		{
			get { return (IValueConverter) GetValue(ConverterProperty); }
			set { SetValue(ConverterProperty, value); }
		}

		/// <summary>
		/// Nonzero while a conversion runs, so a change caused by that conversion is not converted
		/// back the other way.
		/// </summary>
		int _UpdateInProgress;

		private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(ControllerImpl.Text))
				return;
			if (_UpdateInProgress > 0)
				return;
			_UpdateInProgress++;
			try
			{
				var converter = Converter;
				// The target type comes from the property behind the Value binding, and the result
				// is stored through that binding rather than through Value.
				var input = new ParsedBinding(GetBindingExpression(ValueProperty), null);
				object rv;
				// Without a converter, Convert.ChangeType parses with the current culture: for an
				// int property "42" becomes 42, while "4x" throws a FormatException whose message
				// becomes ErrorText.
				if (converter != null)
					rv = converter.ConvertBack(Controller.Text, input.Property.PropertyType, null,
						CultureInfo.CurrentCulture);
				else
					rv = Convert.ChangeType(Controller.Text, input.Property.PropertyType);
				input.Set(rv);
				Controller.ErrorText = null;
			}
			catch (Exception ex)
			{
				Controller.ErrorText = ex.Message;
			}
			finally
			{
				_UpdateInProgress--;
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ValueProperty || e.Property == ConverterProperty)
			{
				if (_UpdateInProgress > 0)
					return;
				_UpdateInProgress++;
				try
				{
					var converter = Converter;
					object rv;
					if (converter != null)
						rv = converter.Convert(Value, typeof(string), null, CultureInfo.CurrentCulture);
					else
						rv = Convert.ChangeType(Value, typeof(string));
					// A null conversion result shows as null text.
					Controller.Text = rv?.ToString();
					Controller.ErrorText = null;
				}
				catch (Exception ex)
				{
					// On failure the editor is emptied and the message is shown.
					Controller.Text = "";
					Controller.ErrorText = ex.Message;
				}
				finally
				{
					_UpdateInProgress--;
				}
			}
			else if (e.Property == IsEditableProperty)
			{
				var newValue = e.NewValue;
				if (newValue is bool)
				{
					Controller.IsEditable = (bool) newValue;
				}
			}
		}
	}
}
