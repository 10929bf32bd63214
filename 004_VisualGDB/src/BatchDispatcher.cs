/*
 * Collects callbacks from any thread and runs them in batches through a throttle registered with
 * the UI dispatcher. Each Enqueue adds to a locked list and pokes the throttle, and the throttled
 * callback drains the list. Every callback in a drain shares one ResponseBatch sized to the count.
 */
using System;
using System.Linq;
using System.Collections.Generic;

public class BatchDispatcher : IDisposable
{
    public readonly UiDispatcher Scheduler;
    readonly IThrottle wp;
    readonly List<Action<ResponseBatch>> queuedResponses = new List<Action<ResponseBatch>>();

    public BatchDispatcher(UiDispatcher scheduler)
    {
        Scheduler = scheduler;
        wp = scheduler.RegisterCallback(300, 2, ExecuteQueuedCallbacks);
    }

    void ExecuteQueuedCallbacks()
    {
        Action<ResponseBatch>[] cbs;
        lock (queuedResponses)
        {
            // A later throttle firing can find the list already drained.
            if (queuedResponses.Count == 0)
                return;

            cbs = queuedResponses.ToArray();
            queuedResponses.Clear();
        }

        // The batch is disposed after the last callback, so callbacks must not keep it.
        using (var batch = new ResponseBatch(cbs.Length))
            foreach (var cb in cbs)
                cb(batch);
    }

    public void Enqueue(Action<ResponseBatch> onRespReceived)
    {
        lock (queuedResponses)
            queuedResponses.Add(onRespReceived);

        wp.EnqueueWorkItem(false);
    }

    public void Dispose()
    {
        wp.EnqueueWorkItem(true);
    }
}
