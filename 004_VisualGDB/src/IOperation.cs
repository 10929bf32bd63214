using System;

/// <summary>
/// Off is the zero value, so an unset field or default(SwitchState) reads as Off.
/// </summary>
public enum SwitchState { Off, On }
internal interface ISessionRelay : t15, ISubsystem, INodeProcessor, IDisposable
{
    void Notify(ProjectContext context, GdbSession2 session);
    void Forward(ProjectContext context, GdbSession2 session);
}
