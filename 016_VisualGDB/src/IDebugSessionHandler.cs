/// <summary>
/// The add-in's handler of the IDE's debug sessions (DebugSessionHandler) as the service host
/// hands it out (ServiceHost.Platform); nothing calls it through this interface yet.
/// </summary>
internal interface IDebugSessionHandler
{
}
