/// <summary>
/// The request that a project subsystem gets for its advanced debug service
/// (PicoSDKSubsystem.GetAdvancedDebugService, which has none to give). No part reads a member of it.
/// </summary>
internal class AdvancedDebugServiceRequest
{
}
