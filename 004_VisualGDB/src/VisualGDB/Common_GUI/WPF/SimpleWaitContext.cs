/*
 * Describes a wait shown to the user: a title, text, optional hyperlink, optional time limit and a
 * done test supplied by a subclass. Start records the start time and then calls the subclass's
 * DoStart. A polling control checks IsDone, TimedOut and CancelPressed and sets WaitConditionMet
 * when any holds. OperationWaitContext is done when its worker thread ends, ConditionWaitContext
 * when its callback returns true.
 */
using System;
using System.Threading;

namespace VisualGDB.Common_GUI.WPF
{
  public abstract class SimpleWaitContext : IDisposable
  {
    /// <summary>
    /// Called by the cancel button before CancelPressed is set.
    /// </summary>
    public ThreadStart CancelHandler;
    public bool CancelPressed;
    public EventWaitHandle AlternateWaitConditionEvent;

    private DateTime _StartTime;
    public void Start() 
    {
      _StartTime = DateTime.Now;
      DoStart();
    }
    public void Dispose()
    {
      WaitConditionMet?.Dispose();
    }

    protected abstract void DoStart();

    public abstract bool IsDone { get; }
    /// <summary>
    /// Fraction of TimeLimit milliseconds elapsed, clamped to 0 to 1, for example 1500 ms into a
    /// 3000 ms limit gives 0.5; a limit of 0 means no limit and gives 0.
    /// </summary>
    public double Progress
    {
      get
      {
        if (TimeLimit == 0)
          return 0;

        double p = (DateTime.Now - _StartTime).TotalMilliseconds / TimeLimit;
        if (p < 0)
          p = 0;
        if (p > 1)
          p = 1;

        return p;
      }
    }
    public bool TimedOut
    { 
      get { return TimeLimit == 0 ? false : (DateTime.Now - _StartTime).TotalMilliseconds > TimeLimit; }
    }
    public int ConditionCheckInterval = 100;

    public string HyperlinkText { get; set; }
    public string HyperlinkTarget { get; set; }

    public string Title { get; set; }
    public string Text { get; set; }
    /// <summary>
    /// In milliseconds; 0 disables both Progress and TimedOut.
    /// </summary>
    public int TimeLimit { get; set; }
    public bool IsCancellable { get; set; } = true;
    public System.Threading.ManualResetEvent WaitConditionMet = new System.Threading.ManualResetEvent(false);
  }

  public class OperationWaitContext : SimpleWaitContext
  {
    public ThreadStart Operation;
    public System.Threading.Thread WorkerThread;

    public override bool IsDone
    {
      // Join(0) checks without blocking; before Start there is no thread and the wait is never
      // done.
      get { return WorkerThread?.Join(0) ?? false; }
    }

    protected override void DoStart()
    {
      if (Operation == null)
        throw new ArgumentException("OperationWaitContext must have an operation attached to it");

      if (WorkerThread != null)
        throw new Exception("OperationWaitContext already started");

      WorkerThread = new Thread(Operation);
      // The operation runs on a new STA thread, so code that needs an STA apartment can run inside
      // it.
      WorkerThread.SetApartmentState(ApartmentState.STA);
      WorkerThread.Start();
    }

  }

  public class ConditionWaitContext : SimpleWaitContext
  {
    public Func<bool> IsCompleted;
    public override bool IsDone
    {
      // A null callback means the wait ends only through cancel or timeout.
      get { return IsCompleted?.Invoke() ?? false; }
    }
    protected override void DoStart()
    { }
  }


}
