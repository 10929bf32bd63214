using System;

/// <summary>
/// One combo box of the classic navigation bar: its entries (text and icon), the selected one,
/// its tool tip, and what choosing an entry does. The combo is refreshed when EntriesChanged is
/// raised.
/// </summary>
public class DropdownEntry
{
    /// <summary>
    /// An entry of the combo; Icon is the symbol kind whose image the language service's image list
    /// shows.
    /// </summary>
    public class Item
    {
        public readonly string Text;
        public readonly Enum Icon;
        public readonly object Target;

        public Item(string text, Enum icon, object target = null)
        {
            Text = text;
            Icon = icon;
            Target = target;
        }
    }

    Item[] _Entries = new Item[0];
    int _SelectedIndex = -1;
    readonly Action<DropdownEntry, Item> _OnSelected;

    public readonly string ToolTip;

    public event EventHandler EntriesChanged;

    public DropdownEntry(string toolTip, Action<DropdownEntry, Item> onSelected)
    {
        ToolTip = toolTip;
        _OnSelected = onSelected;
    }

    public Item[] Entries => _Entries;

    /// <summary>
    /// -1 when no entry is selected.
    /// </summary>
    public int SelectedIndex => _SelectedIndex;

    /// <summary>
    /// Replaces the entries and the selection, then tells the bar to refresh the combo.
    /// </summary>
    public void SetEntries(Item[] entries, int selectedIndex)
    {
        _Entries = entries ?? new Item[0];
        _SelectedIndex = (selectedIndex >= 0 && selectedIndex < _Entries.Length) ? selectedIndex : -1;
        EntriesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The user chose an entry: it becomes the selection and its action runs. An index out of
    /// range does nothing.
    /// </summary>
    public void Select(int index)
    {
        if (index < 0 || index >= _Entries.Length)
            return;
        _SelectedIndex = index;
        _OnSelected?.Invoke(this, _Entries[index]);
    }
}
