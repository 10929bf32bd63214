using System;

/// <summary>
/// Raised by an editor view when its state changes (see StateFlag).
/// </summary>
public class CaretEventArgs : EventArgs
{
    public readonly StateFlag Flag;

    public CaretEventArgs(StateFlag flag)
    {
        Flag = flag;
    }
}
