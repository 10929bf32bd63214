using System;
using System.Threading;

/// <summary>
/// Hands the state changes of editor views to one callback later, on the thread that created it:
/// a view that got the focus becomes the current one, a view that lost it, closed or went inactive
/// stops being current. Changes pushed before the callback runs are merged, so it sees only the
/// latest current view (null when none is).
/// </summary>
public class AsynchronousCallback<T> where T : class
{
    readonly SynchronizationContext _Context = SynchronizationContext.Current;
    readonly object _Lock = new object();
    Action<T> _Callback;
    T _Current;
    bool _Queued;

    public void SetCompletionCallback(Action<T> callback)
    {
        _Callback = callback;
    }

    public void Push(StateFlag flag, T item)
    {
        lock (_Lock)
        {
            if (flag == StateFlag.GotFocus)
                _Current = item;
            else if (_Current == item)
                _Current = null;

            if (_Queued)
                return;
            _Queued = true;
        }

        if (_Context != null)
            _Context.Post(_ => Deliver(), null);
        else
            Deliver();
    }

    void Deliver()
    {
        T current;
        lock (_Lock)
        {
            current = _Current;
            _Queued = false;
        }
        _Callback?.Invoke(current);
    }
}
