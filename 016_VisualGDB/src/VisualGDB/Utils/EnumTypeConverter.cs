using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace VisualGDB.Utils
{
    /// <summary>
    /// Shows the members of an enum under the texts of their [DisplayText] attributes in the
    /// property grids of the option pages, and reads those texts back. Members without the
    /// attribute keep their own names.
    /// </summary>
    public class EnumTypeConverter : EnumConverter
    {
        private readonly FieldInfo[] _Fields;

        public EnumTypeConverter(Type enumType)
            : base(enumType)
        {
            _Fields = enumType.GetFields(BindingFlags.Public | BindingFlags.Static);
        }

        /// <summary>
        /// True when at least one member carries a [DisplayText]; otherwise the plain enum
        /// converter shows the same texts.
        /// </summary>
        public bool HasCustomNames => _Fields.Any(f => GetDisplayText(f) != null);

        /// <summary>
        /// The enum's members under the texts that ConvertTo gives them, for a list of choices.
        /// </summary>
        public VariableModel.VariableSpec[] SuggestedValues => GetStandardValues().Cast<object>().Select(v => new VariableModel.VariableSpec(ConvertToString(v), null, null)).ToArray();

        private static string GetDisplayText(FieldInfo field)
        {
            return (field.GetCustomAttributes(typeof(DisplayTextAttribute), false).FirstOrDefault() as DisplayTextAttribute)?.DisplayName;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && value.GetType() == EnumType)
            {
                FieldInfo field = _Fields.FirstOrDefault(f => Equals(f.GetValue(null), value));
                string text = field == null ? null : GetDisplayText(field);
                if (text != null)
                    return text;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                FieldInfo field = _Fields.FirstOrDefault(f => GetDisplayText(f) == text);
                if (field != null)
                    return field.GetValue(null);
            }

            return base.ConvertFrom(context, culture, value);
        }
    }
}
