using BSPEngine;

/// <summary>
/// A callback that receives a VisualGDB.GDBDebugEngine instance as its only argument.
/// </summary>
internal delegate void DebugEngineCallback(VisualGDB.GDBDebugEngine engine);
