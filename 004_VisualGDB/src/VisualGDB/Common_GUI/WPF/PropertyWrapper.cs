using System.Linq;
using BSPEngine;
using VisualGDB.GUI.Portable.Embedded;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// One property of a property list as a property editor shows it: its text value, seen as a
	/// check box for boolean entries and as a choice of suggestions for enumerated ones. The value
	/// starts as the entry's default.
	/// </summary>
	public class PropertyWrapper : ObservableBase, IPropertyWrapper
	{
		public PropertyEntry Property { get; }
		string _Value;

		public PropertyWrapper(PropertyEntry property)
		{
			Property = property;
			_Value = property.GetDefaultValue();
		}

		public string Header => Property.Name;
		public string Tooltip => Property.Description;

		public string Value
		{
			get => _Value;
			set
			{
				if (_Value == value)
					return;
				_Value = value;
				OnPropertyChanged(nameof(Value));
				OnPropertyChanged(nameof(IsChecked));
				OnPropertyChanged(nameof(SelectedItem));
			}
		}

		/// <summary>
		/// A boolean entry is checked when its value is the one stored for true.
		/// </summary>
		public bool IsChecked
		{
			get
			{
				var entry = Property as PropertyEntry.Boolean;
				if (entry == null)
					return false;
				if (entry.ValueForTrue == null && entry.ValueForFalse == null)
					return bool.TryParse(_Value, out var result) && result;
				return _Value == entry.ValueForTrue;
			}
			set
			{
				var entry = Property as PropertyEntry.Boolean;
				if (entry == null)
					return;
				if (entry.ValueForTrue == null && entry.ValueForFalse == null)
					Value = value.ToString();
				else
					Value = (value ? entry.ValueForTrue : entry.ValueForFalse) ?? "";
			}
		}

		public PropertyEntry.Enumerated.Suggestion[] Suggestions => (Property as PropertyEntry.Enumerated)?.SuggestionList;

		/// <summary>
		/// The suggestion whose internal value is the current value; null for a value typed in
		/// freely.
		/// </summary>
		public PropertyEntry.Enumerated.Suggestion SelectedItem
		{
			get => Suggestions?.FirstOrDefault(s => s.InternalValue == _Value);
			set
			{
				if (value != null)
					Value = value.InternalValue;
			}
		}

		public bool IsComboBoxEditable => (Property as PropertyEntry.Enumerated)?.AllowFreeEntry ?? false;
	}
}
