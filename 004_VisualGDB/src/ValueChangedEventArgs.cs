using System;

/// <summary>
/// Event arguments for cases when the value of an object changes
/// </summary>
public class ValueChangedEventArgs<T> : EventArgs
{
    public readonly T Value;
    /// <summary>
    /// Callers fill in Index for their own purposes; it is not checked here.
    /// </summary>
    public readonly int Index;             //Optional argument that can be provided by whoever changes the value to provide additional information about the object change.

    public ValueChangedEventArgs(T newValue, int reason)
    {
        this.Value = newValue;
        this.Index = reason;
    }
}
