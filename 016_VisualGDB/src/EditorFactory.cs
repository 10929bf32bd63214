/*
 * Picks an editor for a parsed property value by testing its owner against four interfaces in
 * turn, wrapping registry owners in an adapter so they reuse the list editor, and returns null for
 * any other owner. The list editor shows items as one separator-joined string and offers an
 * "<Edit...>" item that runs a processor or a list dialog. The choice editor maps text back to
 * child specs by name. The reference editor edits a title and may offer one formatting item.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class EditorFactory
{
    public static IValueEditor CreateEditor(VariableModel.ParsedValue def)
    {
        // Order matters: an owner implementing several of these interfaces gets the editor of the
        // first case it matches.
        switch (def.Owner)
        {
            case VariableModel.IArrayHolder list:
                return new ListValueEditor(list, def.Separator);
            case VariableModel.IRegistry simple:
                return new ListValueEditor(new ValueSourceAdapter(simple), def.Separator);
            case VariableModel.IDescribed choice:
                return new ChoiceValueEditor(choice);
            case VariableModel.IDisplayable value:
                return new ReferenceValueEditor(value);
            default:
                return null;
        }
    }

    class ListValueEditor : IValueEditor
    {
        readonly VariableModel.IArrayHolder _dd;
        readonly char _sep;
        const string Edit = "<Edit...>";

        public ListValueEditor(VariableModel.IArrayHolder dd, char separator)
        {
            _dd = dd;
            _sep = separator;
            // The only suggestion is the edit item, whose ResolveValue runs EditList on the
            // current text.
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

        /// <summary>
        /// Pairs the last string EditList returned with its array, so setting ListText to exactly
        /// that string reuses the array instead of splitting it again.
        /// </summary>
        KeyValuePair<string, string[]> _cachedList;

        string EditList(string current)
        {
            string[] arr;
            // Text equal to what ListText shows takes the holder's items as stored; other text is
            // split on the separator with empty parts dropped, so "a;;b" gives "a" and "b".
            if (current == ListText)
                arr = _dd.Items.EnsureNotNull().WhereNotNullArray();
            else
                arr = current.Split(new[] { _sep }, StringSplitOptions.RemoveEmptyEntries);

            // A holder that is a processor edits the array in place, and an adapter may supply one
            // through GetListEditable; otherwise the simple list window runs, and a null result
            // from it keeps the array unchanged.
            var list = _dd as VariableModel.IProcessor ?? (_dd as ValueSourceAdapter)?.GetListEditable();
            if (list != null)
                list.Process(ref arr, _sep);
            else
                arr = VisualGDB.Common_GUI.WPF.ListEditWindow.RunForSimpleList("Edit List", arr, _sep) ?? arr;

            // The result is joined with the property's separator, and the array is cached
            // under that string so ListText can take it back without splitting.
            var str = string.Join(new string(_sep, 1), arr);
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
            get => string.Join(new string(_sep, 1), _dd.Items.EnsureNotNull().WhereNotNullArray());
            set
            {
                // Null is treated as empty text before the cache check and the split.
                if (value == null)
                    value = "";

                string[] values;
                if (value == _cachedList.Key)
                    values = _cachedList.Value;
                else
                    values = value.SplitRemovingEmpty(new[] { _sep });

                _dd.Items = values;
            }
        }

        public object[] SuggestedValues { get; }

        public bool SupportsCustomValues => true;

        public bool IsDefaultValue(object newValue)
        {
            var newStr = newValue?.ToString();
            // The edit item's caption never counts as default; other text is split keeping empty
            // parts and compared item by item with Labels, null on either side counting as an
            // empty array, so "a;b" matches Labels "a","b".
            if (newStr == Edit)
                return false;
            var newArray = newStr?.Split(_sep) ?? new string[0];

            var currArray = _dd.Labels ?? new string[0];
            return newArray.SequenceEqual(currArray);
        }
    }

    class ChoiceValueEditor : IValueEditor
    {
        readonly VariableModel.IDescribed _dd;
        readonly Dictionary<string, VariableModel.VariableSpec> _valuesByText;

        public ChoiceValueEditor(VariableModel.IDescribed dd)
        {
            _dd = dd;
            // Children with a null name are left out, so only named children can be matched from
            // text.
            _valuesByText = _dd.Children.EnsureNotNull().Where(o => o.Name != null).ToOverridingDictionary(o => o.Name);
        }

        public object[] SuggestedValues => _dd.Children.Cast<object>().ToArray();

        public object Value
        {
            get
            {
                // Text naming a child returns that spec, so the value equals an entry of
                // SuggestedValues; unknown text comes back as is, and a null description gives
                // null.
                var val = _dd.Description;
                if (val == null)
                    return null;
                if (_valuesByText.TryGetValue(val, out var existing))
                    return existing;
                return val;
            }
            set
            {
                // A chosen spec stores its name; anything else, such as typed text, stores its
                // string form or null.
                if (value is VariableModel.VariableSpec dv)
                    _dd.Description = dv.Name;
                else
                    _dd.Description = value?.ToString();
            }
        }

        /// <summary>
        /// Typed values beyond the listed children are accepted only when the owner reports
        /// IsExpandable.
        /// </summary>
        public bool SupportsCustomValues => _dd.IsExpandable;

        public bool IsDefaultValue(object value)
        {
            // Default means equal to the parent's name, a null parent name counting as empty text;
            // a null value counts as default, any other type does not.
            if (value is VariableModel.VariableSpec dv)
                return dv.Name == (_dd.Parent.Name ?? "");
            if (value is string str)
                return str == (_dd.Parent.Name ?? "");
            return value == null;
        }
    }

    class ReferenceValueEditor : IValueEditor
    {
        readonly VariableModel.IDisplayable _source;

        public ReferenceValueEditor(VariableModel.IDisplayable source)
        {
            _source = source;
        }

        public object[] SuggestedValues
        {
            get
            {
                // Only a formatter with a non-null template yields a suggestion, an item captioned
                // by the template whose ResolveValue passes the typed text to Format; a null
                // result makes GetStandardValuesSupported report false.
                if (_source is VariableModel.IFormatter reference)
                {
                    string caption = reference.Template;
                    if (caption != null)
                        return new object[] { new ReferenceItem(this, reference, caption) };
                }
                return null;
            }
        }

        public object Value
        {
            get => _source.Title;
            set => _source.Title = value?.ToString();
        }

        public bool SupportsCustomValues => true;

        public bool IsDefaultValue(object value)
        {
            // Default is judged against Summary, not against the Title that Value reads and
            // writes.
            return _source.Summary == value?.ToString();
        }

        class ReferenceItem : IValueItem
        {
            readonly ReferenceValueEditor _owner;
            readonly VariableModel.IFormatter _reference;
            readonly string _caption;

            public ReferenceItem(ReferenceValueEditor owner, VariableModel.IFormatter reference, string caption)
            {
                _owner = owner;
                _reference = reference;
                _caption = caption;
            }

            public string ResolveValue(string value)
            {
                return _reference.Format(value);
            }

            public override string ToString() => _caption;
        }
    }
}
