using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

public abstract partial class OptionsDialogPage
{
    private partial class FieldDescriptor
    {
        /// <summary>
        /// Makes the descriptor of one settings field. The value lives at target.parentFields[0].
        /// parentFields[1]...field; defaults holds the same path. Only bool, int, string and enum
        /// fields are shown; any other type gives null and the caller skips it.
        /// </summary>
        public static FieldDescriptor Create(OptionsDialogPage page, FieldInfo field, object target, FieldInfo[] parentFields, FieldInfo parentField, object defaults)
        {
            Type type = field.FieldType;
            if (type != typeof(bool) && type != typeof(int) && type != typeof(string) && !type.IsEnum)
                return null;

            var metadata = new PropertyMetadataProvider(field, parentField);
            object defaultValue = defaults == null ? null : field.GetValue(ReadPath(defaults, parentFields, parentFields.Length));
            // Subfields of different groups may share a name, so the group is part of the name.
            string name = parentField == null ? field.Name : parentField.Name + "." + field.Name;
            return new FieldDescriptor(page, field, target, parentFields, name, metadata.Attributes, defaultValue, metadata);
        }

        /// <summary>
        /// Follows the first count fields of the path from root.
        /// </summary>
        private static object ReadPath(object root, FieldInfo[] path, int count)
        {
            object obj = root;
            for (int i = 0; i < count; i++)
                obj = path[i].GetValue(obj);
            return obj;
        }

        public override object GetValue(object component)
        {
            return m_field.GetValue(ReadPath(m_target, m_parentFields, m_parentFields.Length));
        }

        /// <summary>
        /// The groups along the path are structs, so each one read is a copy: the new value is set
        /// in the innermost copy and every copy is written back into its owner, up to the target.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            var owners = new object[m_parentFields.Length + 1];
            owners[0] = m_target;
            for (int i = 0; i < m_parentFields.Length; i++)
                owners[i + 1] = m_parentFields[i].GetValue(owners[i]);

            m_field.SetValue(owners[m_parentFields.Length], value);
            for (int i = m_parentFields.Length - 1; i >= 0; i--)
                m_parentFields[i].SetValue(owners[i], owners[i + 1]);

            OnValueChanged(component, EventArgs.Empty);
        }

        /// <summary>
        /// CanResetValue is false, so the grid never offers a reset.
        /// </summary>
        public override void ResetValue(object component)
        {
        }
    }

    /// <summary>
    /// What the options dialog shows for a settings field: the name and description of its
    /// [FormattingException] attribute and, for a field of a group, the group's name as the
    /// category.
    /// </summary>
    private class PropertyMetadataProvider
    {
        public readonly Attribute[] Attributes;

        public PropertyMetadataProvider(FieldInfo field, FieldInfo parentField)
        {
            var attributes = new List<Attribute>();
            FormattingException display = GetDisplay(field);
            if (display?.DisplayName != null)
                attributes.Add(new DisplayNameAttribute(display.DisplayName));
            if (display?.Description != null)
                attributes.Add(new DescriptionAttribute(display.Description));
            if (parentField != null)
                attributes.Add(new CategoryAttribute(GetDisplay(parentField)?.DisplayName ?? parentField.Name));
            Attributes = attributes.ToArray();
        }

        private static FormattingException GetDisplay(FieldInfo field)
        {
            return Attribute.GetCustomAttribute(field, typeof(FormattingException), false) as FormattingException;
        }
    }
}
