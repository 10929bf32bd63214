/// <summary>
/// A debug session as the IDE hands it out (DebugIntegration.GetEmptyHandle gives none); no file
/// calls a member through it, so it declares none.
/// </summary>
public interface ISessionHandle
{
}
