using System;

/// <summary>
/// Runs an action when disposed; also helpers to dispose fields safely.
/// </summary>
public class ActionDisposable : IDisposable
{
    private Action action;

    public ActionDisposable(Action action)
    {
        this.action = action;
    }

    /// <summary>
    /// The action runs once, however often Dispose is called.
    /// </summary>
    public void Dispose()
    {
        Action toRun = System.Threading.Interlocked.Exchange(ref action, null);
        toRun?.Invoke();
    }

    /// <summary>
    /// Disposes every item that is not null.
    /// </summary>
    public static void DisposeAll<T>(System.Collections.Generic.IEnumerable<T> items) where T : IDisposable
    {
        if (items == null)
            return;
        foreach (var item in items)
            item?.Dispose();
    }

    /// <summary>
    /// Takes the array out of the reference (leaving null) and disposes every item of it that is
    /// not null.
    /// </summary>
    public static void DisposeAllAndClear<T>(ref T[] items) where T : IDisposable
    {
        T[] value = System.Threading.Interlocked.Exchange(ref items, null);
        DisposeAll(value);
    }

    /// <summary>
    /// Disposes the object the reference holds, if any, and sets the reference to null first, so
    /// no other reader sees an object being disposed.
    /// </summary>
    public static void DisposeAndClear<T>(ref T obj) where T : class
    {
        T value = System.Threading.Interlocked.Exchange(ref obj, null);
        (value as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Puts the new object into the reference and disposes the one it held before, if any.
    /// </summary>
    public static void DisposeAndReplace<T>(ref T obj, T newValue) where T : class
    {
        T value = System.Threading.Interlocked.Exchange(ref obj, newValue);
        if (!ReferenceEquals(value, newValue))
            (value as IDisposable)?.Dispose();
    }
}
