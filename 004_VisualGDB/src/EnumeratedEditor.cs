/*
 * Shows an enumerated property entry as a combo box and converts between stored values and
 * selections. The box lists the entry's suggestions and accepts typed text only when the entry
 * allows free entry. TrySelectValue maps an incoming value, which may carry the prefix, onto an
 * item. GetValue reads back the chosen item's internal value. GetDisplayText puts the prefix back
 * in front.
 */
using BSPEngine;
using System.Windows.Forms;

public class EnumeratedEditor : ComboBox, IPropertyEditor
{
    protected readonly PropertyEntry.Enumerated EnumeratedEntry;
    public PropertyEntry Property { get { return EnumeratedEntry; } }
    public EnumeratedEditor(PropertyEntry.Enumerated entry, System.EventHandler onChanged)
    {
        EnumeratedEntry = entry;
        Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;

        // Free entry needs the editable DropDown style; DropDownList limits input to the listed
        // items.
        DropDownStyle = EnumeratedEntry.AllowFreeEntry ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;

        if(EnumeratedEntry.SuggestionList != null)
        {
            foreach(var suggestion in EnumeratedEntry.SuggestionList)
                Items.Add(suggestion);

            // Items were just added in SuggestionList order, so DefaultEntryIndex indexes both
            // collections at this point.
            SelectedIndex = EnumeratedEntry.DefaultEntryIndex;
        }
        // In free-entry mode every edit to the text raises the change callback; otherwise only a
        // change of selection does.
        if(EnumeratedEntry.AllowFreeEntry)
            this.TextChanged += onChanged;
        else
            this.SelectedValueChanged += onChanged;
    }

    public bool TrySelectValue(string value)
    {
        // Strips the prefix so that a value of prefix plus X matches a suggestion whose
        // InternalValue is X.
        if(!string.IsNullOrEmpty(EnumeratedEntry.GNUPrefix) && value.StartsWith(EnumeratedEntry.GNUPrefix))
            value = value.Substring(EnumeratedEntry.GNUPrefix.Length);

        if (EnumeratedEntry.SuggestionList != null)
        {
            // A match on InternalValue selects at once. A match on UserFriendlyName is only
            // remembered, the last such item wins, and it is used only when no InternalValue
            // matched.
            int fullMatch = -1;
            for (int i = 0; i < Items.Count; i++)
            {
                var si = Items[i] as PropertyEntry.Enumerated.Suggestion;
                if (si != null)
                {
                    if (si.InternalValue == value)
                    {
                        SelectedIndex = i;
                        return true;
                    }
                    else if (si.UserFriendlyName == value)
                        fullMatch = i;
                }
            }
            if(fullMatch != -1)
            {
                SelectedIndex = fullMatch;
                return true;
            }
            // Compares names through the suggestion array and uses the array index directly as the
            // combo index.
            for (int i = 0; i < EnumeratedEntry.SuggestionList.Length; i++)
                if(EnumeratedEntry.SuggestionList[i].UserFriendlyName == value)
                {
                    SelectedIndex = i;
                    return true;
                }
        }
        // An unmatched value in free-entry mode becomes a new suggestion that holds only that
        // value, inserted at the top and selected. Any error from the selection is swallowed, and
        // the call still reports success.
        if (EnumeratedEntry.AllowFreeEntry)
        {
            var ns = new PropertyEntry.Enumerated.Suggestion() { InternalValue = value };
            Items.Insert(0, ns);
            try
            {
                SelectedIndex = 0;
            }
            catch { }
            return true;
        }
        return false;
    }

    public bool ResetToDefault()
    {
        // The default suggestion is found by reference in Items, so items inserted above it do not
        // throw off the index. Without suggestions, DefaultEntryIndex is used as is.
        SelectedIndex = (EnumeratedEntry.SuggestionList != null && EnumeratedEntry.DefaultEntryIndex >= 0)
            ? Items.IndexOf(EnumeratedEntry.SuggestionList[EnumeratedEntry.DefaultEntryIndex])
            : EnumeratedEntry.DefaultEntryIndex;
        var si = SelectedItem as PropertyEntry.Enumerated.Suggestion;
        if (si != null)
            Text = si.ToString();
        return true;
    }

    public string GetValue()
    {
        var si = SelectedItem as PropertyEntry.Enumerated.Suggestion;
        // A typed value, or a suggestion without an InternalValue, falls back to the box's Text.
        if (si != null && si.InternalValue != null)
            return si.InternalValue;
        return Text;
    }

    public string GetDisplayText()
    {
        return EnumeratedEntry.GNUPrefix + GetValue();
    }
}
