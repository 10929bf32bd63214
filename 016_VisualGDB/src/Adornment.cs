using System;

/// <summary>
/// A visual element a source file extension places in the editor; disposing it removes it.
/// </summary>
public interface Adornment : IDisposable
{
}
