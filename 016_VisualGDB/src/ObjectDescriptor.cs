/*
 * Describes the properties of an object to a property grid, with one descriptor per supported
 * property. PropertyItem.Create filters properties by type. It then either wraps a value editor
 * held in the property in a SimplePropertyDescriptor, or builds a PropertyItem that reads and
 * writes the property by reflection on the component. Both feed the shared
 * ObjectPropertyDescriptor base through GetRawValue, SetRawValue and IsDefaultRawValue. Enum
 * properties get a custom converter only when their type has custom names.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VisualGDB.Utils;
using System.Linq;
using MeldeTia;

public partial class ObjectDescriptor : ICustomTypeDescriptor
{
    private class PropertyItem : ObjectPropertyDescriptor
    {
        private readonly PropertyInfo m_property;
        private readonly object m_defaultValue;
        /// <summary>
        /// Null unless the property is an enum whose converter reports custom names, so Converter
        /// falls back to the base converter in every other case.
        /// </summary>
        private readonly EnumTypeConverter m_enumConverter;

        protected PropertyItem(ObjectDescriptor owner, PropertyInfo property, object component, string name, Attribute[] attributes, object defaultValue) : base(owner, component, name, attributes)
        {
            m_property = property;
            m_defaultValue = defaultValue;
            if (property.PropertyType.IsEnum)
            {
                EnumTypeConverter converter = new EnumTypeConverter(property.PropertyType);
                if (converter.HasCustomNames)
                    m_enumConverter = converter;
            }
        }

        public override TypeConverter Converter
        {
            get { return m_enumConverter ?? base.Converter; }
        }

        public static ObjectPropertyDescriptor Create(ObjectDescriptor owner, PropertyInfo property, object component, object defaults)
        {
            // Only int, string, bool, enum and IValueEditor properties get a descriptor; any other
            // type, such as a double, yields null.
            if (property.PropertyType != typeof(int) && property.PropertyType != typeof(string) && property.PropertyType != typeof(bool) && !property.PropertyType.IsEnum && !typeof(IValueEditor).IsAssignableFrom(property.PropertyType))
                return null;

            PropertyDescriptors.PropertySummary attributeSet = PropertyDescriptors.GetSummary(property);
            List<Attribute> attributes = attributeSet.GetAttributes(property);
            // With no defaults object the default is null, so IsDefaultRawValue holds only for a
            // null value.
            object defaultValue = defaults == null ? null : property.GetValue(defaults, new object[0]);

            // The editor instance is read from the component once, here, and the descriptor then
            // works on that instance rather than on the property.
            if (typeof(IValueEditor).IsAssignableFrom(property.PropertyType))
                return new SimplePropertyDescriptor(owner, (IValueEditor)property.GetValue(component, new object[0]), component, property.Name, attributes.ToArray());

            return new PropertyItem(owner, property, component, property.Name, attributes.ToArray(), defaultValue);
        }

        protected override object GetRawValue()
        {
            return m_property.GetValue(component, new object[0]);
        }

        public override bool IsReadOnly
        {
            get { return !m_property.CanWrite; }
        }

        public override Type PropertyType
        {
            get { return m_property.PropertyType; }
        }

        protected override void SetRawValue(object value)
        {
            m_property.SetValue(component, value, new object[0]);
        }

        protected override bool IsDefaultRawValue(object value)
        {
            return Equals(value, m_defaultValue);
        }
    }

    private class SimplePropertyDescriptor : ObjectPropertyDescriptor
    {
        private readonly IValueEditor m_editor;
        private readonly ValueTypeConverter m_converter;

        public SimplePropertyDescriptor(ObjectDescriptor owner, IValueEditor editor, object component, string name, Attribute[] attributes) : base(owner, component, name, attributes)
        {
            m_editor = editor;
            m_converter = new ValueTypeConverter(m_editor);
        }

        public override TypeConverter Converter
        {
            get { return m_converter; }
        }

        protected override bool SupportsPending
        {
            get { return true; }
        }

        protected override object GetRawValue()
        {
            return m_editor.Value;
        }

        public override void SetValue(object component, object value)
        {
            if (value != null)
            {
                // A value that arrives as an IValueItem, or as text found in the converter's
                // cache, is replaced by what that item resolves to given the current value's text.
                IValueItem item = value as IValueItem ?? m_converter.GetCachedItem(value.ToString());
                if (item != null)
                    value = item.ResolveValue(GetValue(component)?.ToString());
            }
            base.SetValue(component, value);
        }

        protected override void SetRawValue(object value)
        {
            string text = value as string;
            if (text != null)
            {
                object[] suggestedValues = m_editor.SuggestedValues;
                // Text is matched against the suggested values by ToString, so the text "3" with a
                // suggested int 3 stores the int; with no match the string itself is stored.
                object match = suggestedValues?.FirstOrDefault(v => v.ToString() == text);
                m_editor.Value = match ?? value;
                return;
            }
            m_editor.Value = value;
        }

        protected override bool IsDefaultRawValue(object value)
        {
            return m_editor.IsDefaultValue(value);
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            // Reports the editor's runtime type, not the declared type of the property the editor
            // came from.
            get { return m_editor.GetType(); }
        }
    }
}
