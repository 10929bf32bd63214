/*
 * Turns reflected properties into editable grid entries. CreateProperty finds a default value,
 * picks a descriptor class from the property's type, and fills a ParsedValue with the display
 * name, description and category. Most descriptors read and write the live property on the given
 * instance through reflection each time they are accessed. PropertySummary holds a display name
 * and description, compares by value, and can turn them into component-model attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using VisualGDBExpressions;

public static class PropertyDescriptors
{
	/// <summary>
	/// Two summaries are equal when both strings are equal, and GetHashCode agrees with that rule.
	/// </summary>
	public struct PropertySummary : IEquatable<PropertySummary>
	{
		string _propertyName;
		string _propertyDescription;

		public PropertySummary(string name, string description)
		{
			_propertyName = name;
			_propertyDescription = description;
		}

		/// <summary>
		/// The name displayed for the property.
		/// </summary>
		public string Name
		{
			get { return _propertyName; }
			set { _propertyName = value; }
		}

		/// <summary>
		/// The description displayed for the property (or <see langword="null"/> for none).
		/// </summary>
		public string Description
		{
			get { return _propertyDescription; }
			set { _propertyDescription = value; }
		}

		/// <summary>
		/// The display-name and serialization-visibility attributes are always added. A
		/// CategoryAttribute declared directly on the property is copied, but only the first one
		/// found. A description is added only when it is non-empty, so a null or "" Description
		/// gives two or three attributes.
		/// </summary>
		internal List<Attribute> GetAttributes(PropertyInfo instance)
		{
			var result = new List<Attribute>
			{
				new DisplayNameAttribute(Name),
				new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible),
			};
			var category = instance.GetCustomAttributes(false).FirstOrDefault(a => a is CategoryAttribute) as CategoryAttribute;
			if (category != null)
				result.Add(category);
			if (!string.IsNullOrEmpty(Description))
				result.Add(new DescriptionAttribute(Description));
			return result;
		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("PropertySummary");
			builder.Append(" { ");
			// ToCliHelper always returns true, so the space before the closing brace is always
			// added, giving for example "PropertySummary { Name = Port, Description = Remote port
			// }".
			if (ToCliHelper(builder))
			{
				builder.Append(' ');
			}

			builder.Append('}');
			return builder.ToString();
		}

		private bool ToCliHelper(StringBuilder sb)
		{
			sb.Append("Name = ");
			sb.Append(_propertyName);
			sb.Append(", Description = ");
			sb.Append(_propertyDescription);
			return true;
		}

		public static bool operator !=(PropertySummary left, PropertySummary right)
		{
			return !(left == right);
		}

		public static bool operator ==(PropertySummary left, PropertySummary right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			// A null string hashes to 0 here, so a summary with both strings null hashes to 0.
			return EqualityComparer<string>.Default.GetHashCode(_propertyName) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_propertyDescription);
		}

		public override bool Equals(object obj)
		{
			// A null or a boxed value of another type gives false.
			return obj is PropertySummary && Equals((PropertySummary)obj);
		}

		public bool Equals(PropertySummary other)
		{
			return EqualityComparer<string>.Default.Equals(_propertyName, other._propertyName) &&
				   EqualityComparer<string>.Default.Equals(_propertyDescription, other._propertyDescription);
		}

		public void Deconstruct(out string propertyName, out string propertyDescription)
		{
			propertyName = Name;
			propertyDescription = Description;
		}
	}

	/// <summary>
	/// Only the first FormattingException attribute declared on the property is used. Without one,
	/// the name comes from KeyValueSplitter.Beautify on the property name and the description stays
	/// null.
	/// </summary>
	public static PropertySummary GetSummary(PropertyInfo property)
	{
		string display = null;
		string description = null;

		var attributes = property.GetCustomAttributes(typeof(FormattingException), false);
		if (attributes != null && attributes.Length > 0 && attributes[0] is FormattingException)
		{
			display = (attributes[0] as FormattingException).DisplayName;
			description = (attributes[0] as FormattingException).Description;
		}

		return new PropertySummary(display ?? KeyValueSplitter.Beautify(property.Name), description);
	}

	public static VariableModel.ParsedValue CreateProperty(PropertyInfo property, object instance, object defaultsSource)
	{
		VariableModel.IPropertyContainer container = null;

		var defaultAttribute = property.GetCustomAttributes(false).OfType<DefaultValueAttribute>().FirstOrDefault();
		object defaultValue;
		// An explicit DefaultValueAttribute takes priority. Without one, the same property is read
		// from defaultsSource, and a null source leaves the default null.
		if (defaultAttribute != null)
			defaultValue = defaultAttribute.Value;
		else
			defaultValue = defaultsSource == null ? null : property.GetValue(defaultsSource, null);

		// An enum with no default falls back to the first member returned by Enum.GetValues. An
		// enum with no members still leaves it null.
		if (property.PropertyType.IsEnum && defaultValue == null)
			defaultValue = Enum.GetValues(property.PropertyType).Cast<object>().FirstOrDefault();

		// IValueEditor is checked first so a type that is also bool, enum, int or string
		// still gets ValueDescriptor; it reads the current value once here rather than per access.
		if (typeof(IValueEditor).IsAssignableFrom(property.PropertyType))
			container = new ValueDescriptor((IValueEditor)property.GetValue(instance, null));
		else if (property.PropertyType == typeof(bool))
			container = new BoolDescriptor(property, instance, defaultValue);
		else if (property.PropertyType.IsEnum)
			container = new EnumDescriptor(property, instance, defaultValue);
		else if (property.PropertyType == typeof(int) || property.PropertyType == typeof(string))
			container = new TextDescriptor(property, instance, defaultValue);

		// Properties of any other type get a default ParsedValue whose Owner is null, which lets
		// callers tell them apart.
		if (container == null)
			return default(VariableModel.ParsedValue);

		var summary = GetSummary(property);
		var result = default(VariableModel.ParsedValue);
		result.Owner = container;
		result.Name = summary.Name;
		result.Text = summary.Description;
		// Detail holds the first declared category name, or null when the property has none.
		result.Detail = property.GetCustomAttributes(false).OfType<CategoryAttribute>().FirstOrDefault()?.Category;
		return result;
	}

	/// <summary>
	/// Handles int and string properties as free text. The default is kept only for display in
	/// Summary.
	/// </summary>
	private class TextDescriptor : VariableModel.IDisplayable, VariableModel.IPropertyContainer, VariableModel.IFlagged
	{
		readonly PropertyInfo _property;
		readonly object _instance;
		readonly object _defaultValueSetterTarget;

		public TextDescriptor(PropertyInfo property, object instance, object defaultValueSetterTarget)
		{
			_property = property;
			_instance = instance;
			_defaultValueSetterTarget = defaultValueSetterTarget;
		}

		public string Title
		{
			get
			{
				var v = _property.GetValue(_instance, null);
				if (v == null)
					return null;
				// Invariant culture is used so an int such as 1234 shows as "1234" whatever the
				// current locale.
				return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
			}
			set
			{
				object result;

				if (_property.PropertyType == typeof(int))
				{
					int i;
					// Text that does not parse, or is outside the Int32 range, is stored as 0. For
					// example "12a" becomes 0.
					if (!Int32.TryParse(value, out i))
						i = 0;

					result = i;
				}
				else
					result = value;

				_property.SetValue(_instance, result, null);
			}
		}

		public string Summary
		{
			get
			{
				// Shows the default value, not the current one. It is null when no default was
				// found.
				if (_defaultValueSetterTarget == null)
					return null;

				return Convert.ToString(_defaultValueSetterTarget, System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Returns true for a read-only property.
		/// </summary>
		public bool IsEnabled => !_property.CanWrite;
	}

	/// <summary>
	/// Edits enum properties by converting to and from text through EnumTypeConverter, which also
	/// supplies the list of choices.
	/// </summary>
	private class EnumDescriptor : VariableModel.IDescribed, VariableModel.IPropertyContainer
	{
		readonly PropertyInfo _property;
		readonly object _instance;
		readonly object _defaultValueSetterTarget;
		readonly VisualGDB.Utils.EnumTypeConverter _converter;

		public EnumDescriptor(PropertyInfo property, object instance, object defaultValueSetterTarget)
		{
			_property = property;
			_instance = instance;
			_defaultValueSetterTarget = defaultValueSetterTarget;
			_converter = new VisualGDB.Utils.EnumTypeConverter(property.PropertyType);
		}

		public string Description
		{
			get => _converter.ConvertToString(_property.GetValue(_instance, null));
			set 
			{
				var convertedValue = _converter.ConvertFromString(value);

				// When the text does not convert and the converter returns null, the property
				// keeps its current value.
				if (convertedValue != null)
					_property.SetValue(_instance, convertedValue, null);
			}
		}

		public VariableModel.VariableSpec[] Children => _converter.SuggestedValues;

		public VariableModel.VariableSpec Parent
		{
			get
			{
				// With no default, the default VariableSpec is returned instead of a spec with
				// empty text.
				if (_defaultValueSetterTarget == null)
					return default(VariableModel.VariableSpec);

				return new VariableModel.VariableSpec(_converter.ConvertToString(_defaultValueSetterTarget), null, null);
			}
		}

		public bool IsExpandable => false;
	}

	private class BoolDescriptor : VariableModel.IToggleable, VariableModel.IDescribed, VariableModel.IPropertyContainer
	{
		readonly PropertyInfo _property;
		readonly object _instance;
		readonly object _defaultValueSetterTarget;

		public BoolDescriptor(PropertyInfo property, object instance, object defaultValue)
		{
			_property = property;
			_instance = instance;
			_defaultValueSetterTarget = defaultValue;
		}

		public bool Enabled
		{
			// The cast is safe because CreateProperty only builds this class for properties of
			// type bool.
			get { return (bool)_property.GetValue(_instance, null); }
			set { _property.SetValue(_instance, value, null); }
		}

		public string Description
		{
			get { return Enabled.ToString(); }
			set
			{
				// Any text other than a case-insensitive "true" sets false, so "yes" or "" both
				// store false.
				Enabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
			}
		}

		public VariableModel.VariableSpec[] Children => SuggestedValuesList;

		public VariableModel.VariableSpec Parent
		{
			get
			{
				// The pattern also rejects a null default, for example when a null defaultsSource
				// gave none.
				if (!(_defaultValueSetterTarget is bool result))
					return default(VariableModel.VariableSpec);

				return new VariableModel.VariableSpec(result.ToString(), null, null);
			}
		}

		public bool IsExpandable => false;

		/// <summary>
		/// Shared by every BoolDescriptor. It matches bool.ToString output, so Description and
		/// Parent line up with these entries.
		/// </summary>
		static readonly VariableModel.VariableSpec[] SuggestedValuesList = { new VariableModel.VariableSpec("True", null, null), new VariableModel.VariableSpec("False", null, null) };
	}

	/// <summary>
	/// Wraps an editor object read from the property once, so later edits go to that object and not
	/// back through the property.
	/// </summary>
	private class ValueDescriptor : VariableModel.IDescribed, VariableModel.IPropertyContainer
	{
		readonly IValueEditor _prop;

		public ValueDescriptor(IValueEditor prop)
		{
			_prop = prop;
		}

		public string Description
		{
			get => _prop.Value?.ToString();
			set
			{
				// A suggestion whose ToString text matches exactly is stored as the object itself.
				// Otherwise the raw string is stored, for example a custom value typed by the
				// user.
				object target = _prop.SuggestedValues?.FirstOrDefault(v => v.ToString() == value);
				_prop.Value = target ?? value;
			}
		}

		/// <summary>
		/// Each suggestion becomes a spec whose first two fields are its text. Having no
		/// suggestions gives an empty array, not null.
		/// </summary>
		public VariableModel.VariableSpec[] Children => _prop.SuggestedValues?.Select(a => new VariableModel.VariableSpec(a.ToString(), a.ToString(), null))?.ToArray() ?? new VariableModel.VariableSpec[0];

		public VariableModel.VariableSpec Parent
		{
			get
			{
				var values = _prop.SuggestedValues;
				if (values == null)
					return default(VariableModel.VariableSpec);
				// The first suggestion the editor reports as its default becomes the parent spec.
				// With no suggestions, or no match, the default spec is returned.
				var result = values.FirstOrDefault(IsDefaultValue);
				if (result == null)
					return default(VariableModel.VariableSpec);
				var prefix = result.ToString();
				return new VariableModel.VariableSpec(prefix, prefix, null);
			}
		}

		/// <summary>
		/// The entry is marked expandable only when the editor accepts values outside its
		/// suggestions.
		/// </summary>
		public bool IsExpandable => _prop.SupportsCustomValues;

		bool IsDefaultValue(object value)
		{
			return _prop.IsDefaultValue(value);
		}
	}
}
