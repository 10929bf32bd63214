/// <summary>
/// A suggested value that, when picked in a property grid, computes the new value from the
/// current one instead of being stored itself (e.g. an "Edit..." entry that opens a list editor).
/// ToString() gives the text shown in the drop-down.
/// </summary>
public interface IValueItem
{
	string ResolveValue(string currentValue);
}
