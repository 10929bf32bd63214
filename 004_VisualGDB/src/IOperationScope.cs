using System;

/// <summary>
/// A timed operation of an ILogger; disposing it ends the operation.
/// </summary>
public interface IOperationScope : IDisposable
{
}
