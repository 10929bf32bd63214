/*
 * Represents an operation that has already finished with a fixed result. It always reports
 * completed and not running and has no status message. Cancel does nothing, and TryWait returns
 * true at once. Its events are declared but never raised here.
 */
using System;
using System.ComponentModel;
using MeldeTia.Tasks;

public class CompletedRunningTask<TResult> : IAsyncOperation<TResult>, IRunningTask, INotifyPropertyChanged
{
    readonly TResult _Result;

    public CompletedRunningTask(TResult result)
    {
        _Result = result;
    }

    public TResult Result => _Result;

    public bool IsCompleted => true;

    public bool IsRunning => false;

    public StatusReport StatusMessage => null;

    public event EventHandler StateChanged;

    public event PropertyChangedEventHandler PropertyChanged;

    public void Cancel()
    {
    }

    public bool TryWait(int milisecondsTimeout)
    {
        return true;
    }
}
