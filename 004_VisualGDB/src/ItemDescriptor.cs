/// <summary>
/// The context type of the model's tools for an AI session (the debugger and source requests of
/// DebuggerRequests and SourceRequests): the tool sets, the requests they resolve and the
/// forwarders that answer them are typed by it (IContextSource2&lt;ItemDescriptor&gt;,
/// ContextForwarder&lt;ItemDescriptor&gt;), so a session only sends and runs the tools meant for it.
/// </summary>
public class ItemDescriptor
{
}
