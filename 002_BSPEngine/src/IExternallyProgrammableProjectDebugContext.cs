namespace BSPEngine
{
    /// <summary>
    /// A debug context whose project can be programmed by a tool outside the debugger; the debug
    /// settings page offers that tool under the name and hint given here.
    /// </summary>
    public interface IExternallyProgrammableProjectDebugContext : IAdvancedProjectDebugContext
    {
        string ExternalProgrammingOptionName { get; }
        string ExternalProgrammingOptionHint { get; }
    }
}
