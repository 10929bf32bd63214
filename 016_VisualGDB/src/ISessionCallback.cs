using System;

/// <summary>
/// Receives the debug session an ITestHost made, or null and the exception that stopped it.
/// </summary>
internal delegate void ISessionCallback(DebugSessionWrapper session, Exception error);
