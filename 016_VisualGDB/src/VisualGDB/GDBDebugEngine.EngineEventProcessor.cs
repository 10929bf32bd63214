/*
 * Serializes the debug events that the engine sends to the debugger's callback. Send delivers one
 * event at once, either inline or posted through AppHost.Invoke. Enqueue sends the first event of
 * a batch right away and holds the rest, together with a continuation, in a queue. Each
 * DispatchNext call, reached from ContinueFromSynchronousEvent, sends one held event, and once the
 * queue is empty it runs the continuation. syncQueue guards the queue and its flag, and
 * syncEventSending guards the callback reference and the act of sending.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger.Interop;

namespace VisualGDB
{
    public partial class GDBDebugEngine
    {
        private class EventDispatcher
        {
            IDebugEventCallback2 callback;
            readonly GDBDebugEngine engine;
            /// <summary>
            /// True from the first Enqueue of a batch until DispatchNext takes the continuation.
            /// While it is true, later Enqueue calls join the running batch instead of sending at
            /// once.
            /// </summary>
            bool isEventQueued;
            /// <summary>
            /// Continuation that runs after every held event has been sent; it becomes multicast
            /// when several Enqueue calls join one batch, and it may be null.
            /// </summary>
            DebugEngineCallback queuedEvent;
            object syncEventSending = new object();
            object syncQueue = new object();
            Queue<ImmediateEvent> nonLastEvents = new Queue<ImmediateEvent>();

            public EventDispatcher(GDBDebugEngine engine)
            {
                this.engine = engine;
            }

            public void SetEventCallback(IDebugEventCallback2 callback)
            {
                lock (this.syncEventSending)
                    this.callback = callback;
            }

            /// <summary>
            /// Returns at once when no batch is active. The continuation is taken and cleared under
            /// the lock but invoked after the lock is released, so a continuation that enqueues
            /// again starts a fresh batch.
            /// </summary>
            public void DispatchNext()
            {
                ImmediateEvent nonLastEvent = null;
                DebugEngineCallback eventToSend = null;

                lock (this.syncQueue)
                {
                    if (!this.isEventQueued)
                        return;

                    if (this.nonLastEvents.Count > 0)
                    {
                        nonLastEvent = this.nonLastEvents.Dequeue();
                    }
                    else
                    {
                        eventToSend = this.queuedEvent;
                        this.isEventQueued = false;
                        this.queuedEvent = null;
                    }
                }

                if (nonLastEvent != null)
                {
                    SendEvent(nonLastEvent, false);
                    return;
                }

                if (eventToSend != null)
                    eventToSend.Invoke(this.engine);
            }

            /// <summary>
            /// Returns false without sending when no callback is set yet. The callback is read
            /// under syncEventSending, so an asynchronous send keeps the callback that was current
            /// when it was posted.
            /// </summary>
            private bool SendEvent(DebugEvent debugEvent, bool synchronous = false)
            {
                lock (this.syncEventSending)
                {
                    IDebugEventCallback2 cb = this.callback;
                    if (cb == null)
                        return false;       //Event cannot be sent, the caller should try later

                    if (synchronous)
                        InvokeCallback(cb, debugEvent.program, debugEvent);
                    else
                    {
                        AppHost.Invoke(delegate()
                        {
                            InvokeCallback(cb, debugEvent.program, debugEvent);
                        });
                    }
                }

                return true;
            }

            private void InvokeCallback(IDebugEventCallback2 callback, IDebugProgram2 program, DebugEvent debugEvent)
            {
                // IDebugEventCallback2.Event takes the event's interface IID as a ref parameter,
                // so the GUID is copied into a local first.
                Guid id = debugEvent.EventInterface.GUID;
                callback.Event(this.engine, null, program, debugEvent.thread, debugEvent, ref id, debugEvent.Attributes);
            }

            public bool Send(ProgramScopedEvent debugEvent, bool synchronous = false)
            {
                // Send rejects any event that carries EVENT_SYNCHRONOUS and throws
                // NotSupportedException.
                if ((debugEvent.Attributes & (uint)enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS) != 0)
                    throw new NotSupportedException();

                return SendEvent(debugEvent, synchronous);
            }

            public bool Enqueue(DebugEngineCallback evt, params ImmediateEvent[] relatedEvents)
            {
                // With no related events there is nothing to wait for, so the continuation runs
                // immediately on the calling thread and the queue is left untouched.
                if (relatedEvents.Length == 0)
                {
                    if (evt != null)
                        evt.Invoke(this.engine);

                    return true;
                }

                DebugEvent eventToTest = null;
                lock (this.syncQueue)
                {
                    foreach (var e in relatedEvents)
                        this.nonLastEvents.Enqueue(e);

                    // When a batch is already in progress, new events join its queue, and evt
                    // from this call runs after the earlier batch's continuation.
                    if (!this.isEventQueued)        //Send the first event
                    {
                        this.queuedEvent = evt;
                        // Example: Enqueue(c, a, b) sends a here, sends b on the next DispatchNext
                        // and runs c on the DispatchNext after that.
                        eventToTest = this.nonLastEvents.Dequeue();
                    }
                    else
                        this.queuedEvent += evt;

                    this.isEventQueued = true;
                }

                if (eventToTest == null)    //Queued - the first event is being sent now
                    return true;

                // Only the first event's send result is returned; false means no callback was set
                // and the batch stays queued.
                return SendEvent(eventToTest, false);
            }
        }

    }
}
