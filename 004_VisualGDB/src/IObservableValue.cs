/*
 * Observable holder for an ILineProvider value; SetValue takes an optional ChangeSource, and
 * ValueChanged reports changes.
 */
using System;

public interface IObservableValue<TValue> where TValue : ILineProvider
{
    TValue Value { get; }

    void SetValue(TValue value, ChangeSource source = null);

    event EventHandler<ValueEventArgs4<TValue>> ValueChanged;
}
