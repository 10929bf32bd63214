/*
 * Two operation contexts bundle a GDB session with either live-memory access (a BSP and a memory
 * evaluator) or project settings. Each constructor stores its arguments unchanged in readonly
 * fields, so they stay fixed for the object's lifetime.
 */
using BSPEngine;
using VisualGDBExpressions;

public class LiveMemoryContext : OperationContext
{
    public readonly GdbSession2 Host;
    public readonly EmbeddedBSP Launcher;
    public readonly ILiveMemoryEvaluator MemoryEvaluator;

    public LiveMemoryContext(GdbSession2 _host, EmbeddedBSP _launcher, ILiveMemoryEvaluator _memoryEvaluator)
    {
        Host = _host;
        Launcher = _launcher;
        MemoryEvaluator = _memoryEvaluator;
    }
}

public class ProjectSettingsContext : OperationContext
{
    public readonly GdbSession2 Host;
    public readonly ProjectSettings Settings;

    public ProjectSettingsContext(GdbSession2 _host, ProjectSettings _settings)
    {
        Host = _host;
        Settings = _settings;
    }
}
