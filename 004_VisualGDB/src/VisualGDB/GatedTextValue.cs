using System;
using System.ComponentModel;

namespace VisualGDB
{
	/// <summary>
	/// A text setting behind a check box: when unchecked the setting is absent (null), when
	/// checked it is the text. The text is kept while unchecked, so checking the box again brings
	/// it back.
	/// </summary>
	public class GatedTextValue : INotifyPropertyChanged
	{
		public interface IGatedTextValueClient
		{
			void OnGatedTextValueChanged();
		}

		readonly IGatedTextValueClient _Client;
		readonly Action<GatedTextValue> _Changed;
		bool _IsChecked;
		string _Text;

		public GatedTextValue(string defaultText)
		{
			_Text = defaultText;
		}

		public GatedTextValue(IGatedTextValueClient client, string defaultText)
			: this(defaultText)
		{
			_Client = client;
		}

		public GatedTextValue(Action<GatedTextValue> changed, string defaultText)
			: this(defaultText)
		{
			_Changed = changed;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public bool IsChecked
		{
			get => _IsChecked;
			set
			{
				if (_IsChecked == value)
					return;
				_IsChecked = value;
				OnChanged(nameof(IsChecked));
			}
		}

		public string Text
		{
			get => _Text;
			set
			{
				if (_Text == value)
					return;
				_Text = value;
				OnChanged(nameof(Text));
			}
		}

		/// <summary>
		/// Null when unchecked. Setting null unchecks the box and keeps the text; setting a value
		/// checks it and shows the value.
		/// </summary>
		public string EffectiveValue
		{
			get => _IsChecked ? _Text : null;
			set
			{
				if (value == null)
					IsChecked = false;
				else
				{
					Text = value;
					IsChecked = true;
				}
			}
		}

		void OnChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EffectiveValue)));
			_Client?.OnGatedTextValueChanged();
			_Changed?.Invoke(this);
		}

		public override string ToString() => EffectiveValue ?? "";
	}
}
