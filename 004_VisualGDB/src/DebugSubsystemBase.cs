using System;

/// <summary>
/// The debug subsystem of a loaded project (remote Linux, embedded, Android, ...), made by its
/// plug-in (DebugSettings) for the project and build subsystems: it starts the project's debug
/// sessions and adds its property pages (INodeProcessor).
/// </summary>
internal interface DebugSubsystemBase : IDisposable
{
}
