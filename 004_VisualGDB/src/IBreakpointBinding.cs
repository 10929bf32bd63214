/// <summary>
/// Ties a breakpoint request to its location, its condition nodes and a settable Id.
/// </summary>
public interface IBreakpointBinding
{
    ZalmeZa.Debugging.PortableBreakpointRequest Request { get; }
    BreakpointLocation Location { get; }
    IProjectNode[] Conditions { get; }
    int Id { get; set; }
}
