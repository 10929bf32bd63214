using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class EditorFactory
{
    public static IValueEditor CreateEditor(PropertyModel.PropertyDefinition def)
    {
        switch (def.Source)
        {
            // Order matters: a source that is both a list and a simpler kind is handled by the
            // first case it matches, so list sources must stay ahead of the others.
            case PropertyModel.IListValueSource list:
                return new ListValueEditor(list, def.Separator);
            case PropertyModel.ISimpleValueSource simple:
                // A simple value source is wrapped so it can be edited with the same list editor.
                return new ListValueEditor(new ValueSourceAdapter(simple), def.Separator);
            case PropertyModel.IChoiceSource choice:
                return new ChoiceValueEditor(choice);
            case PropertyModel.IValueSource value:
                return new ReferenceValueEditor(value);
            default:
                // A null editor makes the caller skip this property.
                return null;
        }
    }

    /// <summary>
    /// Presents a separator-joined list as one text value, with an extra "&lt;Edit...&gt;"
    /// suggestion that opens a list editor.
    /// </summary>
    class ListValueEditor : IValueEditor
    {
        readonly PropertyModel.IListValueSource _dd;
        readonly char _sep;
        const string Edit = "<Edit...>";

        public ListValueEditor(PropertyModel.IListValueSource dd, char separator)
        {
            _dd = dd;
            _sep = separator;
            // The only suggestion is the edit item; picking it runs EditList instead of storing
            // the item text.
            SuggestedValues = new object[] { new EditListItem(this) };
        }

        class EditListItem : IValueItem
        {
            ListValueEditor _owner;

            public EditListItem(ListValueEditor owner)
            {
                _owner = owner;
            }

            public string ResolveValue(string newString)
            {
                return _owner.EditList(newString);
            }

            public override string ToString() => Edit;
        }

        KeyValuePair<string, string[]> _cachedList;

        /// <summary>
        /// If the text is unchanged, the stored suggestions are edited rather than a re-split
        /// string, so entries that contain the separator survive.
        /// </summary>
        string EditList(string current)
        {
            string[] arr;
            if (current == ListText)
                arr = _dd.Suggestions.EnsureNotNull().WhereNotNullArray();
            else
                arr = current.Split(new[] { _sep }, StringSplitOptions.RemoveEmptyEntries);

            // Editing is delegated to the source when it can edit its own list; otherwise a plain
            // list window is shown, and cancelling keeps the old array.
            var list = _dd as PropertyModel.IListEditable ?? (_dd as ValueSourceAdapter)?.GetListEditable();
            if (list != null)
                list.EditList(ref arr, _sep);
            else
                arr = VisualGDB.Common_GUI.WPF.ListEditWindow.RunForSimpleList("Edit List", arr, _sep) ?? arr;

            // The result is joined with ';' whatever the separator is, and the array is cached
            // under that string so ListText can take it back without splitting.
            var str = string.Join(";", arr);
            _cachedList = new KeyValuePair<string, string[]>(str, arr);
            return str;
        }

        public object Value
        {
            get => ListText;
            set => ListText = value?.ToString();
        }

        public string ListText
        {
            get => string.Join(new string(_sep, 1), _dd.Suggestions.EnsureNotNull().WhereNotNullArray());
            set
            {
                if (value == null)
                    value = "";

                string[] values;
                // A string produced by EditList is matched here, so the exact array from the
                // editor is stored rather than a re-split copy.
                if (value == _cachedList.Key)
                    values = _cachedList.Value;
                else
                    values = value.SplitRemovingEmpty(new[] { _sep });

                _dd.Suggestions = values;
            }
        }

        public object[] SuggestedValues { get; }

        public bool SupportsCustomValues => true;

        public bool IsDefaultValue(object newValue)
        {
            var newStr = newValue?.ToString();
            // The edit item is never treated as a default value.
            if (newStr == Edit)
                return false;
            // Empty entries are kept here, unlike in the setter, so "a;;b" does not equal the
            // default {a, b}.
            var newArray = newStr?.Split(_sep) ?? new string[0];

            var currArray = _dd.DefaultValue ?? new string[0];
            return newArray.SequenceEqual(currArray);
        }
    }

    class ChoiceValueEditor : IValueEditor
    {
        readonly PropertyModel.IChoiceSource _dd;
        readonly Dictionary<string, PropertyModel.ChoiceItem> _valuesByText;

        public ChoiceValueEditor(PropertyModel.IChoiceSource dd)
        {
            _dd = dd;
            // Maps option value text to its item; on duplicate values the later option wins, and
            // options with a null value are left out.
            _valuesByText = _dd.Options.EnsureNotNull().Where(o => o.Value != null).ToOverridingDictionary(o => o.Value);
        }

        public object[] SuggestedValues => _dd.Options.Cast<object>().ToArray();

        public object Value
        {
            get
            {
                var val = _dd.Selection;
                if (val == null)
                    return null;
                // Unknown text, which is possible when free text is allowed, is returned as a
                // plain string.
                if (_valuesByText.TryGetValue(val, out var existing))
                    return existing;
                return val;
            }
            set
            {
                if (value is PropertyModel.ChoiceItem dv)
                    _dd.Selection = dv.Value;
                else
                    _dd.Selection = value?.ToString();
            }
        }

        public bool SupportsCustomValues => _dd.AllowFreeText;

        public bool IsDefaultValue(object value)
        {
            // A null value on the selected item compares as "", so an option whose value is ""
            // counts as default.
            if (value is PropertyModel.ChoiceItem dv)
                return dv.Value == (_dd.SelectedItem.Value ?? "");
            if (value is string str)
                return str == (_dd.SelectedItem.Value ?? "");
            return value == null;
        }
    }

    class ReferenceValueEditor : IValueEditor
    {
        readonly PropertyModel.IValueSource _source;

        public ReferenceValueEditor(PropertyModel.IValueSource source)
        {
            _source = source;
        }

        public object[] SuggestedValues
        {
            get
            {
                if (_source is PropertyModel.IReferenceSource reference)
                {
                    string caption = reference.ReferenceCaption;
                    if (caption != null)
                        return new object[] { new ReferenceItem(this, reference, caption) };
                }
                // Null tells the grid this property has no drop-down.
                return null;
            }
        }

        public object Value
        {
            get => _source.Value;
            set => _source.Value = value?.ToString();
        }

        public bool SupportsCustomValues => true;

        public bool IsDefaultValue(object value)
        {
            return _source.DefaultValue == value?.ToString();
        }

        class ReferenceItem : IValueItem
        {
            readonly ReferenceValueEditor _owner;
            readonly PropertyModel.IReferenceSource _reference;
            readonly string _caption;

            public ReferenceItem(ReferenceValueEditor owner, PropertyModel.IReferenceSource reference, string caption)
            {
                _owner = owner;
                _reference = reference;
                _caption = caption;
            }

            public string ResolveValue(string value)
            {
                return _reference.ResolveReference(value);
            }

            public override string ToString() => _caption;
        }
    }
}
