using BSPEngine;
using System.Windows.Forms;

/// <summary>
/// Text box editor for a free-form string setting.
/// </summary>
public class StringEditor : TextBox, IPropertyEditor
{
    protected readonly PropertyEntry.String StringEntry;
    public PropertyEntry Property { get { return StringEntry; } }
    public StringEditor(PropertyEntry.String entry, System.EventHandler onChanged)
    {
        StringEntry = entry;
        Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        Text = StringEntry.DefaultValue ?? "";
        TextChanged += onChanged;
    }

    public bool TrySelectValue(string value)
    {
        if (value != null && !string.IsNullOrEmpty(StringEntry.GNUPrefix) && value.StartsWith(StringEntry.GNUPrefix))
            value = value.Substring(StringEntry.GNUPrefix.Length);
        Text = value ?? "";
        return true;
    }

    public string GetValue()
    {
        return Text;
    }
}
