/*
 * Holds a label with a mutable count and enabled flag, plus a weight that cannot change after
 * construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

public class LabelCount
{
    public string Label;
    public int Count;
    public bool IsEnabled;
    public readonly int Weight;

    public LabelCount(string _label, int _count, bool _isEnabled, int _weight)
    {
        Label = _label;
        Count = _count;
        IsEnabled = _isEnabled;
        Weight = _weight;
    }

    public override string ToString()
    {
        // Weight and IsEnabled are left out of the text, so label "A" with count 3 gives "A:3".
        return string.Format("{0}:{1}", Label, Count);
    }
};
