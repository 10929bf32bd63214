/*
 * Read-only event payload pairing a value of any type with a ChangeDetails, both fixed at
 * construction.
 */
using System;

public class ValueEventArgs4<TValue> : EventArgs
{
    private readonly TValue m_Value;
    private readonly ChangeDetails m_Details;

    public ValueEventArgs4(TValue value, ChangeDetails details)
    {
        m_Value = value;
        m_Details = details;
    }

    public TValue Value
    {
        get { return m_Value; }
    }

    public ChangeDetails Details
    {
        get { return m_Details; }
    }
}
