/*
 * Adapts settings-model values into editable property-sheet nodes: plain text, an enumeration, an
 * enumeration that also allows custom text, a string list, and a list with a custom item editor.
 * Each node maps its inherited Value onto a field of the model object and supplies an IsSameValue
 * comparison for it. Enumeration options are built lazily from the model's children and cached by
 * name, and list nodes convert between an array and one separated string.
 */
using System.Collections.Generic;
using MeldeTia.Settings;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Lists;
using GardaTec.Settings;

public partial class SettingsSheet : ObservablePropertySheet
{
    partial class TextSettingNode : SinglePropertyNode<string>, IPresentableStringSetting
    {
        public TextSettingNode(ObservablePropertySheet sheet, VariableModel.ParsedValue property, VariableModel.IDisplayable p) : base(sheet, p.Summary, property.Name, property.Text)
        {
            _setting = p;
        }

        protected override string StoredText
        {
            // The text is stored in the model's Title field.
            get => _setting.Title;
            set => _setting.Title = value;
        }

        protected override bool IsSameValue(string a, string b)
        {
            // Null and empty strings count as equal, so clearing a field to "" does not register
            // as a change.
            return (a ?? "") == (b ?? "");
        }

        public override bool IsReadOnly => (_setting as VariableModel.IFlagged)?.IsEnabled ?? false;
    }

    partial class EnumSettingNode : SinglePropertyNode<string>, IPresentableEnumSetting
    {
        void EnsureValuesExist()
        {
            // Runs once: after the first call the cached options and the name dictionary are
            // reused.
            if (m_ValueVariants != null)
                return;
            List<SettingOption> variants = new List<SettingOption>();
            // A null child list gives an empty option set.
            foreach (VariableModel.VariableSpec ev in _setting.Children ?? new VariableModel.VariableSpec[0])
            {
                SettingOption nev = new SettingOption(ev.Name, ev.ToString());
                // A null option name is stored under "" so that a null Value can still be looked
                // up.
                m_ValueVariantsDictionary[ev.Name ?? ""] = nev;
                variants.Add(nev);
            }
            m_ValueVariants = variants.ToArray();
        }

        public SettingOption[] Values { get { EnsureValuesExist(); return m_ValueVariants; } }

        public virtual SettingOption SelectedValue
        {
            get
            {
                EnsureValuesExist();
                // An explicitly chosen option wins; otherwise the option is found from the current
                // Value, with null treated as "".
                return m_SelectedValue ?? m_ValueVariantsDictionary.GetOrDefault(Value ?? "");
            }
            set
            {
                // Setting null clears the explicit choice but leaves Value unchanged.
                m_SelectedValue = value;
                if (value != null)
                    Value = value.Value;
            }
        }

        protected override string StoredValue
        {
            // The enumeration value is stored in the model's Description field.
            get => _setting.Description;
            set => _setting.Description = value;
        }

        protected override bool IsSameValue(string a, string b)
        {
            // Treats the model's display string as the same value as its name when they arrive in
            // that order; otherwise null and empty are equal.
            if (b == _variable.ToString() && a == _variable.Name)
                return true;
            return (a ?? "") == (b ?? "");
        }
    }

    partial class CustomTextEnumSettingNode : EnumSettingNode, IPresentableEnumSettingWithCustomText
    {
        public CustomTextEnumSettingNode(ObservablePropertySheet sheet, VariableModel.ParsedValue property, VariableModel.IDescribed p) : base(sheet, property, p)
        {
        }

        public string TextValue
        {
            // Custom text takes priority; without it the selected option's display text is shown.
            get => m_ExplicitText ?? SelectedValue?.ToString();
            set
            {
                // Typing text that matches the selected option's display text keeps the selection
                // instead of turning it into custom text.
                if (value == SelectedValue?.ToString())
                    return;
                // The base setter is called so the override does not clear the custom text that is
                // stored next.
                base.SelectedValue = null;
                m_ExplicitText = value;
                Value = value;
            }
        }

        public override SettingOption SelectedValue
        {
            get => base.SelectedValue;

            set
            {
                base.SelectedValue = value;
                // Picking an option drops any custom text and notifies TextValue, whose shown text
                // then changes.
                m_ExplicitText = null;
                OnPropertyChanged(nameof(TextValue));
            }
        }
    }

    partial class StringListSettingNode : SinglePropertyNode<string[]>, IPresentableListSetting
    {
        public StringListSettingNode(ObservablePropertySheet a, VariableModel.ParsedValue c, VariableModel.IArrayHolder b) : base(a, b.Labels, c.Name, c.Text)
        {
            _setting = c;
            _listSetting = b;
            _separator = c.Separator;
            // A zero separator means none was given, so ';' is used.
            if (_separator == 0)
                _separator = ';';
        }

        public string ValueAsString
        {
            // Example with ';': {"a","b"} becomes "a;b", and "a;b" splits back to {"a","b"}; null
            // maps to null both ways.
            get => Value == null ? null : string.Join("" + _separator, Value);
            set
            {
                string[] arr = value?.Split(_separator);
                Value = arr == null ? null : arr.Length == 0 ? null : arr;
            }
        }

        public override string[] Value
        {
            get => base.Value;
            set
            {
                base.Value = value;
                // Every change to the array also notifies the string form, so both editors stay in
                // step.
                OnPropertyChanged(nameof(ValueAsString));
            }
        }

        protected override string[] StoredValues
        {
            get => _listSetting.Items;
            set
            {
                _listSetting.Items = value;
                OnPropertyChanged(nameof(ValueAsString));
            }
        }

        protected override bool IsSameValue(string[] a, string[] b)
        {
            // Arrays are compared with the shared array comparer, passing null as its third
            // argument, rather than by reference.
            return ArrayComparer.AreEqual(a, b, null);
        }
    }

    partial class CustomEditorListSettingNode : StringListSettingNode, IPresentableListSettingWithCustomEditor
    {
        /// <summary>
        /// The custom editor is wrapped in an adapter so that the base list node can treat it as an
        /// ordinary list holder.
        /// </summary>
        public CustomEditorListSettingNode(ObservablePropertySheet a, VariableModel.ParsedValue c, StringListWithCustomEditor b) : base(a, c, new ListParameterAdapter(b))
        {
            _editor = b;
        }

        public object CreateItemEditor(Dravidor.GUI.Portable.Lists.IStringEditingContext context)
        {
            // Item editors are created by the custom editor for each editing context.
            return _editor.CreateEditor(context);
        }
    }
}
