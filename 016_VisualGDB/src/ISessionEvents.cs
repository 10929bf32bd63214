using System;

/// <summary>
/// The engine's side of a completion session: it tells when its items are no longer valid, logs
/// to the engine's log, and is disposed when the editor closes the session.
/// </summary>
public interface ISessionEvents : IDisposable
{
    void AddInvalidatedHandler(EventHandler handler);

    void RemoveInvalidatedHandler(EventHandler handler);

    ILogger GetLogger();
}
