/// <summary>
/// Callback type that receives a ResponseSession and a StopContext and returns nothing.
/// </summary>
public delegate void BreakpointChangeHandler(ResponseSession session, StopContext context);
