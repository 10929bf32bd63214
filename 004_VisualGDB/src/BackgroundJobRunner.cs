/*
 * Runs work items on one background thread that starts on demand. It holds at most one current
 * job: Replace cancels and supersedes the current job, and Skip drops the new job if one is
 * current. Append jobs go into a side list instead, which runs before the current job and whenever
 * a non-appended job calls Complete. queueLock guards currentJob, appendedJobs and workerAlive,
 * and jobs run outside the lock. Jobs that need GUI-thread completion are completed and disposed
 * on the UI dispatcher, and run exceptions go to the optional handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public class BackgroundJobRunner
{
    public delegate void JobRunHandler(IWorkItem job, IWorkProcessor processor);

    /// <summary>
    /// Replace cancels the current job and takes its place, Skip disposes the new job and refuses
    /// it if one is current, and Append adds it to the side list without touching the current job.
    /// </summary>
    public enum JobStartMode
    {
        Replace = 0,
        Skip = 1,
        Append = 2,
    }

    /// <summary>
    /// Wraps a work item with its scheduling flags and is handed to the item itself as its
    /// IWorkProcessor, so the item can call back Complete.
    /// </summary>
    private class QueuedJob : IWorkProcessor, IReadyState
    {
        readonly BackgroundJobRunner owner;
        public readonly IWorkItem Job;
        readonly bool isAppended;
        /// <summary>
        /// True when this job replaced one that was still current at submit time.
        /// </summary>
        readonly bool hasPredecessor;
        bool isReady;
        /// <summary>
        /// Set by the worker under queueLock when it picks the job up; Submit reads it to decide
        /// whether it may dispose a superseded job itself.
        /// </summary>
        bool isRunning;

        public QueuedJob(BackgroundJobRunner owner, IWorkItem job, bool isAppended, bool hasPredecessor)
        {
            this.owner = owner;
            this.Job = job;
            this.isAppended = isAppended;
            this.hasPredecessor = hasPredecessor;
        }

        public bool HasPredecessor
        {
            get { return hasPredecessor; }
        }

        public bool IsReady
        {
            get { return isReady; }
            private set { isReady = value; }
        }

        public bool IsRunning
        {
            get { return isRunning; }
            internal set { isRunning = value; }
        }

        /// <summary>
        /// Only flips the IReadyState flag; it neither stops Run nor disposes the job.
        /// </summary>
        public void Cancel()
        {
            IsReady = true;
        }

        public void Run()
        {
            Job.Run(this);
        }

        /// <summary>
        /// An appended job's Complete does nothing, so appended jobs run by RunAppendedJobs can't
        /// start another drain through it.
        /// </summary>
        public void Complete()
        {
            if (!isAppended)
                owner.RunAppendedJobs();
        }
    }

    /// <summary>
    /// The single pending-or-running job, or null when there is none.
    /// </summary>
    private QueuedJob currentJob;
    private readonly UiDispatcher scheduler;
    private readonly Action<Exception> exceptionHandler;
    private object queueLock = new object();
    private List<QueuedJob> appendedJobs = new List<QueuedJob>();
    /// <summary>
    /// True from thread start until the worker decides under queueLock to exit, so at most one
    /// worker thread exists.
    /// </summary>
    private bool workerAlive;

    public BackgroundJobRunner(UiDispatcher scheduler, Action<Exception> exceptionHandler)
    {
        this.scheduler = scheduler;
        this.exceptionHandler = exceptionHandler;
    }

    /// <summary>
    /// A job the worker has already picked up keeps running; because currentJob is then null, the
    /// worker treats it as finished and disposes it through its normal completion path.
    /// </summary>
    public void Cancel()
    {
        lock (queueLock)
        {
            currentJob?.Cancel();
            currentJob = null;
        }
    }

    public bool Submit(IWorkItem job, JobStartMode mode = JobStartMode.Replace)
    {
        lock (queueLock)
        {
            // A non-null current job means a job is pending or running; a thread starts only when
            // no worker is alive.
            bool workerRunning = currentJob != null;
            if (workerRunning && mode == JobStartMode.Skip)
            {
                if (job != null)
                    job.Dispose();
                return false;
            }

            // Append leaves currentJob as it is, possibly null, in which case the worker runs only
            // the appended jobs.
            if (mode == JobStartMode.Append)
                appendedJobs.Add(new QueuedJob(this, job, true, false));
            else
            {
                var previousJob = currentJob;
                var newJob = new QueuedJob(this, job, false, previousJob != null);
                // Example: the worker is running A and B is submitted. A is cancelled and B
                // becomes current. When A ends, the worker sees currentJob is B, disposes A and
                // loops to B.
                if (previousJob != null)
                {
                    previousJob.Cancel();
                    // A job that is not yet running will never be picked up, so it is disposed
                    // here; a running one is disposed by the worker after it returns.
                    if (!previousJob.IsRunning)
                        previousJob.Job?.Dispose();
                }
                currentJob = newJob;
            }

            if (!workerAlive)
            {
                workerAlive = true;
                new Thread(RunWorker).Start();
            }
        }

        return true;
    }

    void RunAppendedJobs()
    {
        QueuedJob[] jobs;
        lock (queueLock)
        {
            if (appendedJobs.Count == 0)
                return;

            // The list is snapshotted and cleared under the lock, then run outside it so Submit
            // can keep appending; later additions wait for a later call.
            jobs = appendedJobs.ToArray();
            appendedJobs.Clear();
        }

        foreach (var job in jobs)
        {
            try
            {
                job.Run();
            }
            catch (Exception ex)
            {
                exceptionHandler?.Invoke(ex);
            }
            finally
            {
                try
                {
                    // Errors from Dispose are swallowed so the remaining jobs still run.
                    if (!(job.Job?.NeedsGUIThreadCompletion ?? false))
                        job.Job?.Dispose();
                }
                catch
                {
                }
            }
        }

        // GUI-completing jobs are disposed on the UI thread after completion, not above.
        var guiJobs = jobs.Where(j => j.Job.NeedsGUIThreadCompletion).ToArray();
        if (guiJobs.Length != 0)
        {
            // All GUI-completing jobs from this batch go in one dispatcher call and complete in
            // submission order.
            scheduler.InvokeAsync(() =>
            {
                foreach (var j in guiJobs)
                    using (j.Job)
                        j.Job.CompleteFromGUIThread();
            }, DispatchPriority.Normal);
        }
    }

    void RunWorker()
    {
        while (true)
        {
            QueuedJob runningItem;
            lock (queueLock)
            {
                runningItem = currentJob;
                if (runningItem != null)
                    runningItem.IsRunning = true;
            }

            // Appended jobs run before the current job on every pass.
            RunAppendedJobs();

            try
            {
                runningItem?.Run();
            }
            catch (Exception ex)
            {
                exceptionHandler?.Invoke(ex);
            }

            lock (queueLock)
            {
                // Either the job is still current or it was cancelled, so this run counts as the
                // finished one.
                if (currentJob == runningItem || currentJob == null)
                {
                    currentJob = null;

                    if (runningItem?.Job.NeedsGUIThreadCompletion ?? false)
                    {
                        scheduler.InvokeAsync(() =>
                        {
                            using (runningItem.Job)
                                runningItem.Job.CompleteFromGUIThread();
                        }, DispatchPriority.Normal);
                    }
                    else
                        runningItem?.Job.Dispose();

                    // Loops to drain jobs appended during the run; workerAlive stays true so
                    // Submit starts no second thread.
                    if (appendedJobs.Count != 0)
                        continue;
                    // Cleared under the same lock that Submit checks, so any later Submit starts a
                    // fresh thread.
                    workerAlive = false;
                    break;
                }

                // Reaching here with no job means currentJob became non-null after the first lock,
                // so the loop picks the new job up.
                if (runningItem == null)
                    continue;

                // The job was superseded while running; Submit skipped disposing it because
                // IsRunning was set.
                runningItem.Job.Dispose();
            }
        }
    }
}
