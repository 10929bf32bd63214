using System;

/// <summary>
/// Tells whether an action is under way, also when it is entered again from inside itself: each
/// Push counts one level until its result is disposed, and IsActive holds while any level is.
/// </summary>
public class NestedActionGuard
{
    int _Depth;

    public IDisposable Push()
    {
        _Depth++;
        return new ActionDisposable(() => _Depth--);
    }

    public bool IsActive() => _Depth > 0;
}
