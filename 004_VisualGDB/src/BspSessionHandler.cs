/// <summary>
/// Hands out a new BspSessionState for each session; applying a state calls q on its a member only
/// when the state is a BspSessionState whose a is non-null.
/// </summary>
class BspSessionHandler : EmbeddedMemoryContext
{
    public BspSessionHandler(EmbeddedProjectBase2 project, BSPEngine.LoadedBSP.ConfiguredMCU mcu, PathSegments segments)
        : base(project, mcu, segments)
    {
    }

    public override object CreateState()
    {
        return new BspSessionState();
    }

    public override void ApplyState(BuildManager manager, object state)
    {
        var sessionState = state as BspSessionState;
        if (sessionState?.a != null)
            sessionState.a.q();
    }
}
