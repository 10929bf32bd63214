/// <summary>
/// Holds an Instruction array in a readonly field, keeping the caller's array reference rather than
/// a copy.
/// </summary>
public class ArrayHolder
{
    public readonly Instruction[] Items;

    public ArrayHolder(Instruction[] items)
    {
        Items = items;
    }
}
