/*
 * Disposable session contract with an open flag and calls that begin and end an operation.
 */
using System;

public interface ISession : IDisposable
{
    bool IsOpen { get; }
    xa2 BeginOperation();
    void EndOperation();
}
