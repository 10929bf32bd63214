/// <summary>
/// The package's hub of debug events (ServiceHost.EventHub): the IDE host keeps one for its
/// lifetime. No part of the program subscribes to it or raises an event through it.
/// </summary>
internal class DebugEventHub
{
}
