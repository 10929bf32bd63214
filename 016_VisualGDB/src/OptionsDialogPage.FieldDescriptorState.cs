/*
 * Describes one field of an options page as an editable property for the page's property grid,
 * holding the field, the object it is read from and its default value. The descriptor is never
 * read-only and offers no reset. Enum fields use a custom converter only when their type has
 * custom names.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.PlatformUI;
using VisualGDB.Utils;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Build.Evaluation;

public abstract partial class OptionsDialogPage : DialogPage
{
    private partial class FieldDescriptor : PropertyDescriptor
    {
        private readonly OptionsDialogPage m_page;
        private readonly FieldInfo m_field;
        private readonly object m_target;
        private readonly FieldInfo[] m_parentFields;
        private readonly object m_defaultValue;
        private readonly PropertyMetadataProvider m_metadata;
        private readonly EnumTypeConverter m_enumConverter;

        public override TypeConverter Converter
        {
            get { return m_enumConverter ?? base.Converter; }
        }

        private FieldDescriptor(OptionsDialogPage page, FieldInfo field, object target, FieldInfo[] parentFields, string name, Attribute[] attributes, object defaultValue, PropertyMetadataProvider metadata) : base(name, attributes)
        {
            m_page = page;
            m_field = field;
            m_target = target;
            m_parentFields = parentFields;
            m_defaultValue = defaultValue;
            m_metadata = metadata;
            if (field.FieldType.IsEnum)
            {
                EnumTypeConverter converter = new EnumTypeConverter(field.FieldType);
                if (converter.HasCustomNames)
                    m_enumConverter = converter;
            }
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        /// <summary>
        /// The component type is the concrete page subclass, not OptionsDialogPage itself.
        /// </summary>
        public override Type ComponentType
        {
            get { return m_page.GetType(); }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            get { return m_field.FieldType; }
        }

        /// <summary>
        /// A value is written out unless it equals the default, and it is always written when
        /// either side is null. For example, a default of 5 and a value of 5 gives false, while a
        /// null value gives true.
        /// </summary>
        public override bool ShouldSerializeValue(object component)
        {
            object value = GetValue(component);
            if (value == null || m_defaultValue == null)
                return true;
            return !value.Equals(m_defaultValue);
        }
    }
}
