using System;
using System.ComponentModel;

/// <summary>
/// A number setting behind a check box: when unchecked the setting has its "not set" value,
/// when checked it is the number. The number is kept while unchecked, so checking the box again
/// brings it back; it starts at the default given to the constructor.
/// </summary>
public class GatedIntValue : INotifyPropertyChanged
{
	readonly Action<GatedIntValue> _Changed;
	readonly int _UncheckedValue;
	bool _IsChecked;
	int _Value;
	bool _SuppressCallback;

	public GatedIntValue(int uncheckedValue, int defaultValue)
	{
		_UncheckedValue = uncheckedValue;
		_Value = defaultValue;
	}

	public GatedIntValue(Action<GatedIntValue> changed, int uncheckedValue, int defaultValue)
		: this(uncheckedValue, defaultValue)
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

	public int Value
	{
		get => _Value;
		set
		{
			if (_Value == value)
				return;
			_Value = value;
			OnChanged(nameof(Value));
		}
	}

	/// <summary>
	/// The "not set" value when unchecked. Setting the "not set" value unchecks the box and
	/// keeps the number; setting another value checks it and shows the value.
	/// </summary>
	public int EffectiveValue
	{
		get => _IsChecked ? _Value : _UncheckedValue;
		set
		{
			if (value == _UncheckedValue)
				IsChecked = false;
			else
			{
				Value = value;
				IsChecked = true;
			}
		}
	}

	/// <summary>
	/// Sets EffectiveValue; with fromStorage the change reaches the bindings but not the callback,
	/// so a value read from the settings that the callback writes is not written back.
	/// </summary>
	public void SetEffectiveValue(int value, bool fromStorage)
	{
		_SuppressCallback = fromStorage;
		try
		{
			EffectiveValue = value;
		}
		finally
		{
			_SuppressCallback = false;
		}
	}

	void OnChanged(string name)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EffectiveValue)));
		if (!_SuppressCallback)
			_Changed?.Invoke(this);
	}

	public override string ToString() => EffectiveValue.ToString();
}
