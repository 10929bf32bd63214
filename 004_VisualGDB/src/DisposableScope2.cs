/*
 * Ties a LinkerCommand owner to a disposable lifetime; disposing releases Lifetime, marks the
 * scope as disposed and then runs the optional callback.
 */
using System;

public class DisposableScope2 : ILifetimeHandle, IDisposable
{
    readonly LinkerCommand owner;
    readonly Action<DisposableScope2> onDispose;	//May be null if no callback needs to be executed

    public LinkerCommand Owner { get { return owner; } }
    public bool IsDisposed { get; private set; }

    public IDisposable Lifetime { get; set; }
    public DisposableScope2(LinkerCommand owner, Action<DisposableScope2> onDispose) {
        this.owner = owner; this.onDispose = onDispose;
    }
    public void Dispose() {
        // The callback runs last, so it already sees IsDisposed as true.
        Lifetime?.Dispose(); IsDisposed = true; onDispose?.Invoke(this);
    }
}
