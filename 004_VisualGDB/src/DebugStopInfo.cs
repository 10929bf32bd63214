/// <summary>
/// Immutable record of where and why the debugger stopped: the nearest symbol, the stop reason and
/// a debugging flag are set once by the constructor and exposed through CodeMarker-marked getters.
/// A default-constructed value has null references and the flag false.
/// </summary>
public struct DebugStopInfo
{
    private readonly string _nearestSymbol;

    private readonly IStartBase _reason;

    private readonly bool _isDebugging;

    public string NearestSymbol
    {
        [CodeMarker]
        get { return _nearestSymbol; }
    }

    public IStartBase StopReason
    {
        [CodeMarker]
        get { return _reason; }
    }

    public bool IsDebugging
    {
        [CodeMarker]
        get { return _isDebugging; }
    }

    public DebugStopInfo(string nearestSymbol, IStartBase reason, bool isDebugging)
    {
        _nearestSymbol = nearestSymbol;
        _reason = reason;
        _isDebugging = isDebugging;
    }
}
