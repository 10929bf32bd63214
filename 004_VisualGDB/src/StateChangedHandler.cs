/// <summary>
/// Raised by a debug session when it has created its GDB session, before the session is connected
/// (IDebugCustomizationService.StateChanged), so that subscribers can hook it first.
/// </summary>
internal delegate void StateChangedHandler(GdbSession2 session);
