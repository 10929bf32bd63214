/// <summary>
/// Callback that takes a ResponseSession and an ExecutionState2 and returns nothing.
/// </summary>
public delegate void CommandSendingHandler(ResponseSession session, ExecutionState2 state);
