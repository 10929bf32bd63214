/*
 * Holds either a value or the exception from an operation, along with a canceled flag that matters
 * only when Error is set. ThrowIfFailed turns cancellation into OperationCanceledException and
 * rethrows InterruptedThreadException as is. It wraps any other error in
 * TargetInvocationException.
 */
using System;

public struct OperationResult2<Ty>
{
    public readonly Ty Value;
    public readonly Exception Error;
    public readonly bool IsCanceled;

    public bool IsSuccess => Error == null;

    public void ThrowIfFailed()
    {
        if (Error == null)
            return;
        if (IsCanceled)
            throw new OperationCanceledException();
        if (Error is WorkScheduler.InterruptedThreadException)
            throw Error;
        throw new System.Reflection.TargetInvocationException(Error);
    }

    public Ty GetOrThrow()
    {
        ThrowIfFailed();
        return Value;
    }

    public OperationResult2(Ty value, Exception err, bool isCanceled = false)
    {
        Value = value;
        Error = err;
        IsCanceled = isCanceled;
    }
}
