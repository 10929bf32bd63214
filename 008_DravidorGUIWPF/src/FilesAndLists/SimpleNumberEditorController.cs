/*
 * Holds the value model and logic behind the number editor. NumberWrapper keeps an int, uint or
 * ulong together with its kind, parses text with optional hex and K/M/G suffixes, and formats with
 * K/M suffixes; NumberWrapperConverter lets it take part in type conversion. ControllerImpl owns
 * the editor text: UpdateText formats an incoming value, Text edits are parsed and announced
 * through ValueChanged, and ApplyDelta steps and clamps. A reentrancy counter keeps text written
 * by UpdateText from being parsed and announced back as a new value.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	public partial class SimpleNumberEditor
	{
		[TypeConverter(typeof(NumberWrapperConverter))]
		public class NumberWrapper
		{
			public readonly object RawValue;

			public readonly TargetType Type;

			/// <summary>
			/// A string that parses as int becomes that int, so "12" gives Int 12; any other
			/// string, or a type such as long, is kept as is with Type Unknown.
			/// </summary>
			public NumberWrapper(object value)
			{
				string text = value as string;
				int result;
				if (text != null && int.TryParse(text, out result))
					value = result;
				RawValue = value;
				Type = ClassifyType(value?.GetType());
			}

			/// <summary>
			/// Parses with the kind of the previous value, and Unknown falls through to int. A
			/// trailing K, M or G in either case scales by 1024, 1024² or 1024³, so "4k" as Int
			/// gives 4096, and hex "10" gives 16. The checked multiplication turns a result beyond
			/// the target range into an OverflowException.
			/// </summary>
			public NumberWrapper(string text, bool isHex, TargetType knownTargetType)
			{
				System.Globalization.NumberStyles style = System.Globalization.NumberStyles.Integer;
				if (isHex)
					style = System.Globalization.NumberStyles.HexNumber;
				Type = knownTargetType;
				int multiplier = 1;
				if (text.EndsWith("K", StringComparison.InvariantCultureIgnoreCase))
				{
					multiplier = 1024;
					text = text.Substring(0, text.Length - 1);
				}
				else if (text.EndsWith("M", StringComparison.InvariantCultureIgnoreCase))
				{
					multiplier = 1024 * 1024;
					text = text.Substring(0, text.Length - 1);
				}
				else if (text.EndsWith("G", StringComparison.InvariantCultureIgnoreCase))
				{
					multiplier = 1024 * 1024 * 1024;
					text = text.Substring(0, text.Length - 1);
				}
				switch (knownTargetType)
				{
					case TargetType.UInt:
						RawValue = checked(uint.Parse(text, style) * (uint)multiplier);
						break;
					case TargetType.Ulong:
						RawValue = checked(ulong.Parse(text, style) * (uint)multiplier);
						break;
					case TargetType.Int:
					default:
						RawValue = checked(int.Parse(text, style) * multiplier);
						break;
				}
			}

			public NumberWrapper(long value, TargetType knownTargetType)
			{
				Type = knownTargetType;
				switch (knownTargetType)
				{
					case TargetType.UInt:
						RawValue = (uint)value;
						break;
					case TargetType.Ulong:
						RawValue = (ulong)value;
						break;
					case TargetType.Int:
					default:
						RawValue = (int)value;
						break;
				}
			}

			public override string ToString()
			{
				return RawValue?.ToString();
			}

			public long ToLong() => Convert.ToInt64(RawValue);

			public enum TargetType
			{
				Unknown,
				Int,
				UInt,
				Ulong
			}

			/// <summary>
			/// Uses the largest whole unit: 3145728 gives "3M", 2048 gives "2K", and 1536 stays
			/// "1536". There is no G output, so 1G prints as "1024M"; zero is excluded so that it
			/// reads "0" rather than "0M".
			/// </summary>
			public string ToSuffixedString()
			{
				long l = ToLong();
				if (l != 0)
				{
					if (l % (1024 * 1024) == 0)
						return (l / (1024 * 1024)).ToString() + 'M';
					if (l % 1024 == 0)
						return (l / 1024).ToString() + 'K';
				}
				return l.ToString();
			}

			public static TargetType ClassifyType(Type type)
			{
				if (type == typeof(int))
					return TargetType.Int;
				else if (type == typeof(uint))
					return TargetType.UInt;
				else if (type == typeof(ulong))
					return TargetType.Ulong;
				return TargetType.Unknown;
			}
		}

		public class NumberWrapperConverter : System.ComponentModel.TypeConverter
		{
			static bool IsSupportedIntType(Type sourceType)
			{
				return NumberWrapper.ClassifyType(sourceType) != NumberWrapper.TargetType.Unknown;
			}
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return IsSupportedIntType(sourceType);
			}

			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				return IsSupportedIntType(destinationType);
			}

			/// <summary>
			/// A value that is not an int, uint or ulong after the constructor's string handling
			/// yields null rather than a wrapper.
			/// </summary>
			public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
			{
				var nw = new NumberWrapper(value);
				if (nw.Type == NumberWrapper.TargetType.Unknown)
					return null;
				return nw;
			}

			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
			{
				var nw = value as NumberWrapper;
				if (nw == null)
					return null;
				// The stored value comes back untouched when it already has the requested type;
				// otherwise Convert.ChangeType can throw for a value outside the target range.
				if (nw.RawValue?.GetType() == destinationType)
					return nw.RawValue;
				return Convert.ChangeType(nw.RawValue, destinationType);
			}
		}

		public class ControllerImpl : INotifyPropertyChanged
		{
			/// <summary>
			/// Counts active UpdateText and PropagateValue calls. While it is above zero, setting
			/// Text neither parses nor raises ValueChanged, and UpdateText leaves the text alone.
			/// </summary>
			private int _Updating;
			private string _Text;
			private string _ErrorText;

			internal int ClickDelta = 1;

			/// <summary>
			/// Set by UpdateText and ApplyDelta; its Type decides how typed text is parsed, and
			/// until it is set every parse fails.
			/// </summary>
			private NumberWrapper _LastKnownValue;
			private SimpleNumberEditorFormat _Format;
			private NumberWrapper _MinValue;
			private NumberWrapper _MaxValue;
			public event PropertyChangedEventHandler PropertyChanged;

			private void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			public string Text
			{
				get
				{
					return _Text;
				}
				set
				{
					_Text = value;
					OnPropertyChanged(nameof(Text));
					PropagateValue();
				}
			}

			private Visibility _NumberButtonVisibility = Visibility.Collapsed;

			public Visibility NumberButtonVisibility
			{
				get
				{
					return _NumberButtonVisibility;
				}
				set
				{
					_NumberButtonVisibility = value;
					OnPropertyChanged(nameof(NumberButtonVisibility));
				}
			}

			public event EventHandler<ValueChangedEventArgs> ValueChanged;


			/// <summary>
			/// A parse failure, including text typed before any value arrived, becomes ErrorText
			/// and raises no event. A success clears ErrorText and raises ValueChanged, whose
			/// handler may push a new Value into UpdateText, which the counter then turns away.
			/// </summary>
			private void PropagateValue()
			{
				if (_Updating > 0)
					return;
				try
				{
					_Updating++;
					string err;
					NumberWrapper result;
					try
					{
						result = ParseValue();
						err = null;
					}
					catch (Exception ex)
					{
						err = ex.Message;
						result = null;
					}

					ErrorText = err;
					if (result != null)
						ValueChanged?.Invoke(this, new ValueChangedEventArgs() { NewValue = result });
				}
				finally
				{
					_Updating--;
				}
			}

			private NumberWrapper ParseValue()
			{
				string text;
				bool isHex = false;
				// Only a lowercase 0x prefix selects hex; "0X10" goes to decimal parsing and
				// fails.
				if (Text?.StartsWith("0x") ?? false)
				{
					text = Text.Substring(2);
					isHex = true;
				}
				else
					text = Text;

				return new NumberWrapper(text, isHex, _LastKnownValue?.Type ?? throw new Exception("Unknown target type"));
			}

			public string ErrorText
			{
				get
				{
					return _ErrorText;
				}

				private set
				{
					_ErrorText = value;
					OnPropertyChanged(nameof(ErrorText));
				}
			}

			public void UpdateText(NumberWrapper value, int minHexCharacters, SimpleNumberEditorFormat format)
			{
				// The value and format are stored before the reentrancy check, so a value that
				// arrives while the user types still updates the target type even though the text
				// is kept.
				_LastKnownValue = value ?? throw new ArgumentNullException(nameof(value));
				_Format = format;

				if (_Updating > 0)
					return;
				try
				{
					_Updating++;
					switch (format)
					{
						case SimpleNumberEditorFormat.HexWithPrefix:
							// Builds a format such as "0x{0:x4}", so 255 with four minimum
							// characters shows as "0x00ff", and with zero as "0xff".
							Text = string.Format("0x{0:x" + minHexCharacters.ToString() + "}", value.RawValue);
							break;
						case SimpleNumberEditorFormat.Suffixed:
							Text = value.ToSuffixedString();
							break;
						default:
							Text = string.Format("{0}", value);
							break;
					}
					ErrorText = null;
				}
				finally
				{
					_Updating--;
				}
			}

			public void ApplyDelta(int delta, int minHexCharacters, SimpleNumberEditorFormat numberFormat)
			{
				// Stepping starts from the typed text, not the bound value. Text that does not parse
				// shows its error as ErrorText and the step is skipped.
				NumberWrapper result;
				try
				{
					result = ParseValue();
				}
				catch (Exception ex)
				{
					ErrorText = ex.Message;
					return;
				}
				var longValue = result.ToLong();
				longValue += delta;
				// Arithmetic is done in long. For unsigned kinds a result below zero becomes 0
				// before the bounds apply, so "0" stepped down by 1 stays 0.
				if (longValue < 0 && (result.Type == NumberWrapper.TargetType.UInt || result.Type == NumberWrapper.TargetType.Ulong))
					longValue = 0;
				if (_MinValue != null)
				{
					try
					{
						// A bound that cannot be converted to long is ignored rather than stopping
						// the step.
						long l = Convert.ToInt64(_MinValue.RawValue);
						if (longValue < l)
							longValue = l;
					}
					catch { }
				}
				if (_MaxValue != null)
				{
					try
					{
						long l = Convert.ToInt64(_MaxValue.RawValue);
						if (longValue > l)
							longValue = l;
					}
					catch { }
				}
				// UpdateText runs here with the counter at zero, so it rewrites the text, but the
				// PropagateValue triggered inside it is suppressed; the event is therefore raised
				// explicitly next. With MaxValue 10, text "10" and delta 1, the result stays 10.
				UpdateText(_LastKnownValue = new NumberWrapper(longValue, _LastKnownValue.Type), minHexCharacters, numberFormat);
				ValueChanged?.Invoke(this, new ValueChangedEventArgs() { NewValue = _LastKnownValue });
			}

			public void SetRange(NumberWrapper minValue, NumberWrapper maxValue)
			{
				// These bounds are read only when stepping, so typed text outside them is still
				// passed on unchanged.
				_MinValue = minValue;
				_MaxValue = maxValue;
			}

			public class ValueChangedEventArgs : EventArgs
			{
				public NumberWrapper NewValue;
			}
		}
	}
}
