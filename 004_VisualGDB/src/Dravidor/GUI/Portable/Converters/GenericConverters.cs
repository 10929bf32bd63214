/*
 * Value converters and a template selector for WPF bindings. Each class stands alone and is used
 * from XAML. They map enums to brushes, value lists and display text, apply arithmetic to numbers,
 * format and parse hex sizes, and pick between values or brushes from bool conditions. None of
 * them keeps state between calls except the per-type cache in EnumValueFetcher. Most ConvertBack
 * methods throw NotSupportedException, so these converters suit one-way bindings only;
 * BoolInverter, EnumValueConverter and HexNumberConverter are the exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Reflection;
using MeldeTia.Tools;
using Dravidor.Settings;

namespace Dravidor.GUI.Portable.Converters
{
	/// <summary>
	/// Picks DropDownTemplate when the item is shown inside a ComboBoxItem, which is the case for
	/// entries in the open drop-down list, and NormalTemplate otherwise, such as for the selected
	/// item shown in the closed box.
	/// </summary>
	public class ComboBoxTemplateSelector : DataTemplateSelector
	{
		public DataTemplate NormalTemplate { get; set; }
		public DataTemplate DropDownTemplate { get; set; }
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			bool dropDown = false;
			// Walks up the visual tree from the container to the root and stops at the first
			// ComboBoxItem ancestor.
			for (var parent = container; parent != null; parent = VisualTreeHelper.GetParent(parent))
				if (parent is ComboBoxItem)
				{ dropDown = true; break; }

			if (!dropDown)
				return NormalTemplate;
			return DropDownTemplate;
		}
	}

	public class EnumToBrushConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Expects values as [enum value, control implementing IGUIServiceAwareControl, fallback];
        /// the enum is turned into an integer index into the brushes the theming engine has for
        /// that enum type.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With fewer than three values there is no fallback, so the result is null.
            if (values.Count() < 3)
                return null;

            if (values[0] != null)
            {
                var ctrl = values[1] as Dravidor.GUI.Portable.Services.IGUIServiceAwareControl;
                if (ctrl?.Service != null)
                {
                    try
                    {
                        var themer = ctrl.Service.ThemingEngine.TryLookupBrushesForEnum(values[0].GetType());
                        // For example, an enum member with the underlying value 2 asks for the
                        // brush at index 2; a null result also falls back to values[2].
                        var v = themer.SimpleBrushes?.GetBrushByIndex(System.Convert.ToInt32(values[0]));
                        return v ?? values[2];
                    }
                    catch
                    { }
                }
            }

            return values[2];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class EnumValueFetcher : IValueConverter
    {
		/// <summary>
		/// Per-instance cache from enum type to its filtered value array, so reflection over the
		/// attributes runs once for each type.
		/// </summary>
		private Dictionary<Type, Array> _ValueDict = new Dictionary<Type, Array>();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null or non-enum value gives an empty array rather than null, so a bound list just
			// shows no entries.
			if (value == null)
				return new string[0];
			var t = value.GetType();
			if (!t.IsEnum)
				return new string[0];
			Array values;
			if (_ValueDict.TryGetValue(t, out values))
				return values;
			return _ValueDict[t] = GetEnumValues(t);
		}

		/// <summary>
		/// Collects the enum's values in declaration order and leaves out each one whose field
		/// carries ExcludeFromListAttribute.
		/// </summary>
		Array GetEnumValues(Type type)
		{
			var rs = new List<object>();
			foreach (var val in type.GetEnumValues())
			{
				try
				{
					// The field is looked up by the value's name. If no field matches, the value
					// is kept.
					var info = type.GetField(val.ToString());
					if (info != null)
					{
						if (info.GetCustomAttributes(typeof(ExcludeFromListAttribute), false).FirstOrDefault() is ExcludeFromListAttribute)
							continue;
					}
					rs.Add(val);
				}
				catch
				{
				}
			}
			return rs.ToArray();
		}

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class EnumValueConverter : IValueConverter
    {
		/// <summary>
		/// Returns the DisplayName of the DisplayTextAttribute on the enum member, or null for
		/// null, non-enum values, members without the attribute, or on any reflection error.
		/// </summary>
		public static string TryFetchAnnotation(object value)
		{ 
			if (value != null && value.GetType().IsEnum)
			{
				try
				{
					var info = value.GetType().GetField(value.ToString());
					if (info != null)
					{
						if (info.GetCustomAttributes(typeof(DisplayTextAttribute), false).FirstOrDefault() is DisplayTextAttribute ann)
						{
							return ann.DisplayName;
						}
					}
				}
				catch
				{
				}
			}

			return null;
		}

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
			var trd = TryFetchAnnotation(value);
			if (trd != null)
				return trd;
			// Without an annotation the value's ToString is used, so plain enum names and non-enum
			// values still display.
			if (value == null)
				return null;
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns null instead of throwing, so a two-way binding does not fail, but no value
            // is parsed back.
            return null;
        }
    }

    public class LengthTransformer : IValueConverter
    {
        /// <summary>
        /// The parameter is a list of operations separated by ';', applied left to right to the
        /// value as a double. For example, value 10 with "-4;*2" gives 10-4=6, then 6*2=12.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter is string tx)
            {
                try
                {
                    double result = System.Convert.ToDouble(value);
                    var strs = tx.Split(';');
                    foreach (var str in strs)
                    {
                        // Segments that don't start with one of + - * / are ignored. Each number
                        // is read with double.Parse, which uses the current thread culture, not
                        // the culture argument.
                        if (str.StartsWith("-"))
                            result -= double.Parse(str.Substring(1));
                        else if (str.StartsWith("+"))
                            result += double.Parse(str.Substring(1));
                        else if (str.StartsWith("*"))
                            result *= double.Parse(str.Substring(1));
                        else if (str.StartsWith("/"))
                            result /= double.Parse(str.Substring(1));
                    }
                    return result;
                }
                catch
                {
                }
            }
            // With no string parameter, or if any conversion or parse throws, the original value
            // comes back unchanged and any partial result is dropped.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class BoolToTextDecorationsConverter : IValueConverter
    {
        /// <summary>
        /// The bool value that selects Decoration; setting it to false makes false values decorated
        /// and true values plain.
        /// </summary>
        public bool TrueValue { get; set; } = true;
        public TextDecorationCollection Decoration { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool v)
            {
                if (v == TrueValue)
                    return Decoration;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class HexNumberConverter : IValueConverter
    {
        public bool UseDecimalForRoundValues { get; set; }
        /// <summary>
        /// The value must be convertible to ulong; for example 255 gives "0x000000ff", padded to at
        /// least eight lowercase hex digits.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ulong trArg = (ulong)System.Convert.ChangeType(value, typeof(ulong));

            if (trArg == 0)
                return "0";
            // With UseDecimalForRoundValues, a multiple of 1024 is shown in K. For example, 4096
            // gives "4K" and 1048576 gives "1024K", since no M form is produced here.
            if (UseDecimalForRoundValues && (trArg % 1024) == 0)
                return $"{trArg / 1024}K";
            return $"0x{trArg:x8}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Accepts decimal or 0x-prefixed hex text with an optional K or M suffix in either
            // case. For example, "4K" gives 4*1024=4096, "0x10" gives 16, and "" or "0x" give 0.
            string trsTemp = value?.ToString() ?? "";

            string trtStr = trsTemp;
            ulong trVal = 0;
            ulong trMul = 1;

            if (trtStr.EndsWith("K", StringComparison.InvariantCultureIgnoreCase))
                trMul = 1024;
            else if (trtStr.EndsWith("M", StringComparison.InvariantCultureIgnoreCase))
                trMul = 1024 * 1024;
            // TrimEnd removes every trailing K or M letter, while the multiplier comes only from
            // the last character.
            trtStr = trtStr.TrimEnd('K', 'M', 'k', 'm');

            if (trtStr.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                if (trtStr.Length > 2)
                    trVal = ulong.Parse(trtStr.Substring(2), NumberStyles.HexNumber);
            }
            else if (trtStr.Length > 0)
                trVal = ulong.Parse(trtStr);

            // The product is converted to the binding's target type, so the source property may be
            // any numeric type that ulong converts to.
            return System.Convert.ChangeType(trVal * trMul, targetType);
        }
    }

    public class BoolInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool v)
                return !v;
            return value;
        }

        /// <summary>
        /// Inverting is its own inverse, so ConvertBack reuses Convert; non-bool values pass
        /// through unchanged in both directions.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Convert(value, targetType, parameter, culture);
    }

    public class BoolToTextConverter : IValueConverter
    {
        /// <summary>
        /// The parameter holds "false text|true text". For example, "Off|On" gives "Off" for false
        /// and "On" for true. With fewer than two parts, or a non-bool value, the value itself is
        /// returned.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool v)
            {
                if (parameter is string s)
                {
                    var strs = s.Split('|');
                    if (strs.Length >= 2)
                    {
                        if (!v)
                            return strs[0];
                        return strs[1];
                    }
                }
            }
            return value;
        }



        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ConditionalBrushSelector : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// When set, a bool in the last value position acts as a gate and is not counted among the
        /// other values.
        /// </summary>
        public bool IsGated { get; set; }


        //Conditional selector for the following settings
        //  1. { Condition - bool}, { True value }, { False value }
        //  2. { Condition - bool}, { True value }, { False value }, {Gate - Bool}
        //			The gate element on the list (if is bool) forces the converter to work only if the gate bool value is true.

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns null when there are fewer than two values or the first condition is null.
            // This check uses the raw count, including any gate.
            if (values.Count() < 2 || values[0] == null)
                return null;

            var cnt = values.Count();
            bool gate = true;
            // For example, with IsGated and six values ending in a bool, the gate is taken from
            // the end and cnt becomes 5, so the two-condition form below applies.
            if (cnt > 0 && IsGated)
                if (values.Last() is bool gt)
                { gate = gt; cnt--; }
            // Two-condition form [cond1, cond2, default, brush for cond1, brush for cond2]: cond2
            // wins over cond1, and a false gate always yields the default brush.
            if (cnt == 5)
            {
                if (values[0] is bool b1)
                    if (values[1] is bool b2)
                    {
                        var tx1 = values.TryGet(2) as Brush;
                        var tx2 = values.TryGet(3) as Brush;
                        var tx3 = values.TryGet(4) as Brush;
                        if (b2 == true && gate)
                            return tx3;
                        if (b1 == true && gate)
                            return tx2;
                        return tx1;
                    }
            }
            // Single-condition form [cond, brush if true, brush if false]; a false gate selects
            // the false brush. This form is also reached when the five-value form's second entry
            // isn't a bool.
            if (cnt >= 2)
            {
                if (values[0] is bool b1)
                {
                    var tx1 = values.TryGet(1) as Brush;
                    var tx2 = values.TryGet(2) as Brush;
                    if (!(b1 && gate))
                        return tx2;
                    return tx1;
                }
            }
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ConditionalObjectSelector : System.Windows.Data.IMultiValueConverter
    {
        public bool CheckForNull { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Single-value form: the parameter "true text;false text" is picked by the bool, or by
            // non-null when CheckForNull is set, and then parsed into the target type.
            if (values.Count() == 1)
            {
                if (parameter is string strx)
                {
                    var strs = strx.Split(';');
                    if (strs != null && strs.Length >= 2)
                    {
                        string val;
                        if (CheckForNull)
                            val = values[0] != null ? strs[0] : strs[1];
                        else if (values[0] is bool b1)
                            val = b1 ? strs[0] : strs[1];
                        else return null;
                        // Only double, int, TextDecorationCollection (just the text "Underline")
                        // and Thickness targets produce a value; anything else returns null.
                        // Numbers use double.Parse or int.Parse with the current thread culture
                        // and throw on bad text.
                        if (targetType == typeof(double))
                            return double.Parse(val);
                        else if (targetType == typeof(int))
                            return int.Parse(val);
                        else if (targetType == typeof(TextDecorationCollection))
                        {
                            if (val == "Underline")
                                return TextDecorations.Underline;
                        }
                        else if (targetType == typeof(Thickness))
                        {
                            // ThicknessConverter accepts the usual XAML forms, such as "4" or
                            // "1,2,3,4".
                            return new ThicknessConverter().ConvertFromString(val);
                        }
                        return null;
                    }
                }
            }

            // Multi-value forms mirror ConditionalBrushSelector without a gate, returning the
            // chosen object as it is rather than casting it to Brush.
            if (values.Count() == 5)
            {
                if (values[0] is bool b1)
                    if (values[1] is bool b2)
                    {
                        var tx1 = values.TryGet(2);
                        var tx2 = values.TryGet(3);
                        var tx3 = values.TryGet(4);
                        if (b2 == true)
                            return tx3;
                        if (b1 == true)
                            return tx2;
                        return tx1;
                    }
            }
            if (values.Count() >= 2)
            {
                if (values[0] is bool b1)
                {
                    var tx1 = values.TryGet(1);
                    var tx2 = values.TryGet(2);
                    if (b1 == false)
                        return tx2;
                    return tx1;
                }
            }
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
