/*
 * Refreshes threads in the IDE's thread view by sending a ThreadDestroyEvent for each one, but
 * holds refreshes back while a suspension is open and for a configured delay after it ends. A held
 * thread has its properties reset and is added to a set, and a 500 ms DispatcherTimer retries the
 * set once updates are allowed again. BeginSuspension returns a scope; disposing it ends the
 * suspension and records when it ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace VisualGDB
{
    public partial class GDBDebugEngine
    {
        private class ThreadWindowRefresher : IDisposable
        {
            /// <summary>
            /// Number of open BusyScope objects; suspensions can nest, and updates resume only when
            /// the count is back at zero.
            /// </summary>
            int timerSuspended;
            DateTime previousTimerStopTime;
            GDBDebugEngine engine;

            public void Dispose()
            {
                timer.IsEnabled = false;
            }

            DispatcherTimer timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
            /// <summary>
            /// A set, so a thread scheduled several times while held is flushed only once.
            /// </summary>
            HashSet<DebugContext> threads = new HashSet<DebugContext>();

            public ThreadWindowRefresher(GDBDebugEngine engine)
            {
                this.engine = engine;
                timer.Tick += FlushThreadsOnTimerExpiration;
            }

            void FlushThreadsOnTimerExpiration(object sender, EventArgs e)
            {
                // While updates are still blocked, the timer keeps running and tries again on the
                // next tick.
                if (!CanUpdateInPlace)
                    return;

                DebugContext[] threadsToFlush;

                lock (threads)
                {
                    threadsToFlush = threads.ToArray();
                    threads.Clear();
                }

                // Disabled before the flush; ScheduleRefresh turns it on again when it buffers a
                // thread.
                timer.IsEnabled = false;
                // Each flushed thread goes back through ScheduleRefresh. It is sent now, or held
                // again if a new suspension began in the meantime.
                foreach (var t in threadsToFlush)
                    ScheduleRefresh(t);
            }

            public IDisposable BeginSuspension()
            {
                return new BusyScope(this);
            }

            private bool CanUpdateInPlace
            {
                get
                {
                    // Example: with ThreadWindowWorkaroundDelay at 200 ms, a scope closed at t=0
                    // blocks updates until t=200 ms, even though the counter is already zero.
                    return timerSuspended == 0 && (DateTime.Now - previousTimerStopTime).TotalMilliseconds >= AppHost.ActionRunner.Settings.Common.Debug.ThreadWindowWorkaroundDelay;
                }
            }

            public void ScheduleRefresh(DebugContext thread)
            {
                if (!CanUpdateInPlace)
                {
                    thread.ResetProperties();
                    lock (threads)
                    {
                        threads.Add(thread);
                    }
                    timer.IsEnabled = true;
                    return;
                }

                // Sending the ThreadDestroyEvent is the refresh action itself.
                engine.SendDebugEvent(new ThreadDestroyEvent(thread, 0u), false);
            }

            class BusyScope : IDisposable
            {
                ThreadWindowRefresher refresher;

                public BusyScope(ThreadWindowRefresher refresher)
                {
                    this.refresher = refresher;
                    Interlocked.Increment(ref this.refresher.timerSuspended);
                }

                public void Dispose()
                {
                    // The stop time is written before the counter drops, so CanUpdateInPlace never
                    // sees a zero count paired with an older stop time.
                    this.refresher.previousTimerStopTime = DateTime.Now;
                    Interlocked.Decrement(ref this.refresher.timerSuspended);
                }
            }
        }
    }
}
