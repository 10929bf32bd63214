/// <summary>
/// Delegate type for callbacks that receive a response session, some text and a command source.
/// </summary>
public delegate void SessionEventHandler(ResponseSession session, string text, ICommandSource data);
