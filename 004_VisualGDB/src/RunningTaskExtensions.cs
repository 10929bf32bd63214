/*
 * Adds extension methods for IAsyncOperation. Map wraps an operation in MappedRunningTask, which
 * passes state, cancellation and waiting through to the original and converts its result lazily.
 * OnComplete runs a callback with the result once the operation completes, either at once or from
 * a StateChanged handler. Both methods return null for a null operation.
 */
using System;
using System.ComponentModel;
using System.Threading;
using MeldeTia.Tasks;

public static class RunningTaskExtensions
{
    public static IAsyncOperation<TNewResult> Map<TResult, TNewResult>(this IAsyncOperation<TResult> task, Func<TResult, TNewResult> converter)
    {
        if (task == null)
            return null;
        return new MappedRunningTask<TResult, TNewResult>(task, converter);
    }

    public static IAsyncOperation<TResult> OnComplete<TResult>(this IAsyncOperation<TResult> task, Action<TResult> action)
    {
        if (task == null)
            return null;
        // Completion is checked again after subscribing, in case the operation completes between
        // this check and the subscription.
        if (!task.IsCompleted)
        {
            EventHandler eh = null;
            // Interlocked.Exchange on this flag lets the action run at most once, even if the
            // event and the recheck below both reach the handler.
            int done = 0;
            eh = (s, a) =>
            {
                if (!task.IsCompleted)
                    return;
                task.StateChanged -= eh;
                // The action runs only once IsCompleted is true; earlier state changes are ignored.
                if (Interlocked.Exchange(ref done, 1) == 0)
                    action(task.Result);
            };
            task.StateChanged += eh;
            if (task.IsCompleted)
                eh(task, EventArgs.Empty);
        }
        else
            action(task.Result);
        return task;
    }


    internal class MappedRunningTask<TOriginal, TNew> : IAsyncOperation<TNew>, IRunningTask, INotifyPropertyChanged
    {
        readonly IAsyncOperation<TOriginal> m_Original;
        readonly Func<TOriginal, TNew> m_Converter;
        bool m_HasValue;
        TNew m_Value;

        public MappedRunningTask(IAsyncOperation<TOriginal> original, Func<TOriginal, TNew> converter)
        {
            m_Original = original;
            m_Converter = converter;
            // Relays the original's PropertyChanged with the wrapper as sender; this handler is
            // never removed, so the original keeps a reference to the wrapper.
            m_Original.PropertyChanged += (s, a) => PropertyChanged?.Invoke(this, a);
        }

        public TNew Result
        {
            get
            {
                // Before completion this returns default(TNew), for example 0 for int. After
                // completion the converter runs once and its value is cached, so later reads skip
                // the converter.
                if (!m_HasValue)
                {
                    if (!m_Original.IsCompleted)
                        return default(TNew);
                    m_Value = m_Converter(m_Original.Result);
                    m_HasValue = true;
                }
                return m_Value;
            }
        }

        public bool IsRunning { get { return m_Original.IsRunning; } }
        public bool IsCompleted { get { return m_Original.IsCompleted; } }
        public StatusReport StatusMessage { get { return m_Original.StatusMessage; } }

        /// <summary>
        /// Handlers attach to the original's event, so they receive the original operation as
        /// sender, not the wrapper.
        /// </summary>
        public event EventHandler StateChanged
        {
            add { m_Original.StateChanged += value; }
            remove { m_Original.StateChanged -= value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Cancel()
        {
            m_Original.Cancel();
        }

        public bool TryWait(int timeoutMs)
        {
            return m_Original.TryWait(timeoutMs);
        }
    }
}
