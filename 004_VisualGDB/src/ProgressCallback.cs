/// <summary>
/// Receives a message and its numeric severity from the session that reported it.
/// </summary>
public delegate void ProgressCallback(ResponseSession source, int severity, string msg);
