using System;
using System.Collections.Generic;

/// <summary>
/// Passed to the handlers that run before the target resumes: they may queue actions to run
/// first, or cancel the resume.
/// </summary>
public class ExecutionState2
{
    public bool Async;
    public bool Cancel;
    public List<Action> PendingActions = new List<Action>();
}
