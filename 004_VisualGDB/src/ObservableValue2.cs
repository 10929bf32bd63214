using System;

/// <summary>
/// This class stores a read-only object that will never change and be passed into a MVVM constructor. Useful in cases where a controll is bound to a non-collection and non-data object.
/// </summary>
public class ObservableValue2<TValue> : IWritableValueSource<TValue>, IValueSource<TValue> where TValue : class, new()
{
    private readonly TValue val;

    public ObservableValue2(TValue val = null)
    {
        // A null argument is replaced by a freshly constructed TValue, so Current is never null.
        this.val = val == null ? new TValue() : val;
    }

    public TValue Current
    {
        get
        {
            return val;
        }
    }

    public int Version
    {
        // The value never changes, so Version stays 0 and Changed is never raised.
        get { return 0; }
    }

    public event ArgsEventHandler<IValueSource<TValue>, ValueChangedEventArgs<TValue>> Changed;

    public TValue Fetch()
    {
        return Current;
    }

    public void Reset()
    {
    }

    public void Refresh()
    {
    }
}
