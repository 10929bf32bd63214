using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;


// This event is sent when a debug engine (DE) is successfully created.

internal class EngineCreateEvent : ProgramScopedSyncEvent, IDebugEngineCreateEvent2
{
    private readonly IDebugEngine2 m_engine;

    /// <summary>
    /// The base receives null rather than a program, since no program is associated with the engine
    /// at creation time.
    /// </summary>
    public EngineCreateEvent(IDebugEngine2 engine) : base(null)
    {
        m_engine = engine;
    }

    public int GetEngine(out IDebugEngine2 engine)
    {
        engine = m_engine;
        return VSConstants.S_OK;
    }

    public override Type EventInterface { get { return typeof(IDebugEngineCreateEvent2); } }
}
