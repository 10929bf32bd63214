/*
 * Holds one reference, replaces it under rules chosen by an update scenario, and notifies
 * subscribers when the stored reference actually changes.
 */
using System;
using System.Collections.Generic;
using ZalmeZa;
using System.Windows;
using System.Threading;

public class ObservableValue<Ty> where Ty : class
{
  Ty mRef;
  public Ty Value {get {return mRef; } private set {mRef = value;}}

  Action<Ty> mChanged;
  public event Action<Ty> ValueChanged
  {
    add
    {
      // Lock-free subscribe: if another thread swapped the delegate between the read and the
      // exchange, the loop retries with the fresh value.
      for (;;)
      {
        var prev = mChanged;
        var newValue = (Action<Ty>) Delegate.Combine(prev, value);
        if (Interlocked.CompareExchange(ref mChanged, newValue, prev) != prev)
          continue;
        break;
      }
    }
    remove
    {
      // Same retry loop as add, so concurrent unsubscribes and subscribes never lose each other's
      // handlers.
      for (;;)
      {
        var prev = mChanged;
        var newValue = (Action<Ty>) Delegate.Remove(prev, value);
        if (Interlocked.CompareExchange(ref mChanged, newValue, prev) != prev)
          continue;
        break;
      }
    }
  }

  public void Update(EGlobalRefUpdateStrategy modificationScenario, Ty newRef)
  {
    if (ReferenceEquals(Value, newRef) && modificationScenario == EGlobalRefUpdateStrategy.ForceOverwrite)
      newRef = null;
    else if (ReferenceEquals(Value, newRef) || modificationScenario != default(EGlobalRefUpdateStrategy))
    {
      if (modificationScenario != EGlobalRefUpdateStrategy.OnlyIfNull || Value != null)
        return;
    }

    // Assigning an equal reference raises no event.
    if (newRef != mRef)
    {
      Value = newRef;
      mChanged?.Invoke(newRef);
    }
  }
}
