/*
 * Event data carrying one read-only value of any type.
 */
using System;

public class ValueEventArgs2<ItemType> : EventArgs
{
    public readonly ItemType Value;

    public ValueEventArgs2(ItemType value)
    {
        this.Value = value;
    }
}
