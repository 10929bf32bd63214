/*
 * A NumericUpDown for a PropertyEntry.Integral: the constructor copies the entry's range and step,
 * and its default when that fits the range. TrySelectValue turns a stored string into a selection,
 * and GetValue writes the current value back as a plain integer string.
 */
using BSPEngine;
using System.Windows.Forms;

/// <summary>
/// Numeric editor for an integral setting, limited to the entry's range and step.
/// </summary>
public class IntegralEditor : NumericUpDown, IPropertyEditor
{
    protected readonly PropertyEntry.Integral IntegralEntry;
    public PropertyEntry Property { get { return IntegralEntry; } }
    public IntegralEditor(PropertyEntry.Integral entry, System.EventHandler onChanged)
    {
        IntegralEntry = entry;
        Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        Minimum = IntegralEntry.MinValue;
        Maximum = IntegralEntry.MaxValue;
        Increment = IntegralEntry.Increment;
        // A default outside MinValue..MaxValue is skipped, because NumericUpDown throws when Value
        // is set out of range.
        if (IntegralEntry.DefaultValue >= IntegralEntry.MinValue && IntegralEntry.DefaultValue <= IntegralEntry.MaxValue)
            Value = IntegralEntry.DefaultValue;
        ValueChanged += onChanged;
    }

    public bool TrySelectValue(string value)
    {
        // With a GNUPrefix of "x", the string "x12" is parsed as 12; a string without the prefix
        // is parsed as it stands.
        if (value != null && !string.IsNullOrEmpty(IntegralEntry.GNUPrefix) && value.StartsWith(IntegralEntry.GNUPrefix))
            value = value.Substring(IntegralEntry.GNUPrefix.Length);
        int result;
        // Null, non-numeric or out-of-range input returns false and leaves Value unchanged.
        if (!int.TryParse(value, out result) || result < Minimum || result > Maximum)
            return false;
        Value = result;
        return true;
    }

    public string GetValue()
    {
        return ((int)Value).ToString();
    }
}
