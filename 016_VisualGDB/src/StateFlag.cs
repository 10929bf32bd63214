/// <summary>
/// What happened to an editor view: it got or lost the focus, was closed, or became inactive. The
/// view filter reports it to the language service (which refreshes the error list for the
/// focused view) and to the view's listeners.
/// </summary>
public enum StateFlag
{
    GotFocus,
    LostFocus,
    Closed,
    Inactive,
}
