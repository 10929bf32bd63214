using System;

/// <summary>
/// How long the target spent in a context that GDB reported by name.
/// </summary>
public class ThreadElapsedArgs : EventArgs
{
    public TimeSpan Elapsed;
    public string Context;
}
