using System;

/// <summary>
/// A timer that a dispatcher runs on its thread (see UiDispatcher.CreateTimer); disposing it
/// stops it.
/// </summary>
public interface ITimer : IDisposable
{
}
