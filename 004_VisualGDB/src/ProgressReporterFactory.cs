/*
 * Adapts a dispatcher background task to the itemized progress reporter and GUI-thread invoker
 * interfaces. CreateReporter wraps the given task in a private reporter. Progress calls forward
 * status reports to the task. Cancellation is read from the task's CancelRequested flag, and GUI
 * actions go through the task's GuiInvoker, either waiting for the result or queued. Log lines,
 * skips and completion reports are accepted and ignored.
 */
using System;
using System.Threading;
using Dravidor.GUI.Portable.Legacy;
public static class ProgressReporterFactory
{
    private class GuiProgressReporter : IItemizedProgressReporter, IGuiThreadInvoker
    {
        private UiDispatcher.BackgroundTask _options;
        int _currentStage;

        /// <summary>
        /// When true, both ReportTaskProgress overloads throw OperationCanceledException once the
        /// task's cancel flag is set; it starts false.
        /// </summary>
        bool _throwIfCanceled;

        public event ThreadStart Aborted;
        public int CurrentStage
        {
            get
            {
                return this._currentStage;
            }

            set
            {
                this._currentStage = value;
            }
        }

        public GuiProgressReporter(UiDispatcher.BackgroundTask options)
        {
            this._options = options;
        }

        public void AppendLogLine(string line)
        {
        }

        public void FlagTaskAsSkipped(int taskIndex)
        {
        }

        /// <summary>
        /// Blocks until the callback has run through the GUI invoker, then returns its result.
        /// </summary>
        public _Result InvokeGUIAction<_Result>(ResultCallback2<_Result> callback)
        {
            return this._options.GuiInvoker.InvokeSync<_Result>(delegate {
                return callback();
            });
        }

        /// <summary>
        /// Returns without waiting; the action runs later at Normal priority.
        /// </summary>
        public void QueueGUIAction(Action action)
        {
            this._options.GuiInvoker.InvokeAsync(action, DispatchPriority.Normal);
        }

        public void ReportTaskCompletion(bool succeeded)
        {
        }

        public void ReportTaskProgress(string text = null)
        {
            if (this.ThrowIfCanceled && this._options.CancelRequested)
            {
                throw new OperationCanceledException();
            }

            // Sends the text with -1.0 in place of a completed fraction.
            this._options.ReportProgress(new StatusReport(text, -1.0));
        }

        public void ReportTaskProgress(long done, long total, string text = null)
        {
            if (this.ThrowIfCanceled && this._options.CancelRequested)
            {
                throw new OperationCanceledException();
            }

            // For example, done 3 of total 4 sends 0.75. When done reaches total, or total is zero
            // or negative, nothing is sent, so there is no division by zero.
            if (done < total && total > 0L)
            {
                this._options.ReportProgress(new StatusReport(text, done / (double)total));
            }
        }

        /// <summary>
        /// Reads the task's cancel flag on every access rather than caching it.
        /// </summary>
        public bool IsAborted
        {
            get
            {
                return this._options.CancelRequested;
            }
        }

        public void SkipCurrentTask()
        {
        }

        public bool ThrowIfCanceled
        {
            get
            {
                return this._throwIfCanceled;
            }

            set
            {
                this._throwIfCanceled = value;
            }
        }
    }

    /// <summary>
    /// Each call builds a new reporter with stage 0 and ThrowIfCanceled false.
    /// </summary>
    public static IItemizedProgressReporter CreateReporter(UiDispatcher.BackgroundTask options)
    {    return (new GuiProgressReporter(options));
    }
}
