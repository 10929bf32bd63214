/// <summary>
/// Receives the ResponseSession whose session has just ended.
/// </summary>
public delegate void SessionEndedHandler(ResponseSession session);
