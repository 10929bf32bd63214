/// <summary>
/// A debug session under the IDE's debugger model (DebugSessionModel.InnerSessions); what each
/// one can do beyond that it offers through the interfaces derived from this one.
/// </summary>
public interface InnerDebugSessionModel
{
}
