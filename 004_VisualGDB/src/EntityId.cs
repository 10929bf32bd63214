/*
 * A 32-bit identifier whose top bit marks a global entity and whose low 31 bits hold its index; a
 * raw value of zero is the invalid id, and any other value without the top bit counts as local.
 */
using System.Windows;

public struct EntityId
{
    public uint Value;

    const uint GlobalBit = 0x80000000;

    public static EntityId Invalid => s_Invalid;

    public bool IsValid => Value != s_Invalid.Value;

    public bool IsGlobal
    {
        get { return (Value & GlobalBit) != 0; }
    }

    public bool IsLocal => IsValid && !IsGlobal;

    internal static EntityId FromRaw(uint value) => new EntityId() { Value = value };

    /// <summary>
    /// Only the low 32 bits are kept, so 0x100000002 becomes 2; a result with the top bit set gives
    /// Invalid, so this yields only local ids, or Invalid for zero.
    /// </summary>
    internal static EntityId FromUlong(ulong value)
    {
        uint val = (uint)value;
        if ((val & GlobalBit) != 0)
            return Invalid;

        return new EntityId() { Value = val };
    }

    /// <summary>
    /// Sets the top bit, so FromLocalIndex(5) gives 0x80000005, which IsGlobal reports as global
    /// and GetIndex returns as 5; zero or negative sizes give Invalid.
    /// </summary>
    internal static EntityId FromLocalIndex(int size)
    {
        if (size <= 0)
            return Invalid;
        return new EntityId() { Value = GlobalBit | (uint)size };
    }

    public int GetIndex()
    {
        if (IsGlobal)
            return (int)Value & 0x7fffffff;
        else
            return -1;
    }

    public override string ToString()
    {
        if (!IsValid)
            return "(invalid)";

        // The top bit is masked out of the number, so 0x80000005 prints as "5 (global)".
        return string.Format("{0} ", Value & 0x7fffffff) + (IsGlobal ? "(global)" : "(local)");
    }

    static readonly EntityId s_Invalid = FromRaw(0);

}
